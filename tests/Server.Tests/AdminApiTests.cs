/*
 * Drives the admin UI endpoints over real HTTP with Basic credentials. On an empty server the
 * first user to sign in becomes the system administrator. The tests then check who is refused, how
 * screenshot settings are read and saved, what the client setup file contains and how a client
 * account is checked. Each test starts its own server over a new data folder, so most tests first
 * sign in as the admin to create that account.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Deployment;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class AdminApiTests
{
    private const string Admin = "admin@example.com";

    /// <summary>
    /// The Basic header is user:password encoded as UTF-8 and then base-64; a null user sends no
    /// header at all. A form, when given, is sent URL-encoded as the body.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendAsync(TestServer server, HttpMethod method, string path, string? user = Admin,
        string password = Users.Password, Dictionary<string, string>? form = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = form == null ? null : new FormUrlEncodedContent(form) };
        if (user != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        return await server.Client.SendAsync(request);
    }

    /// <summary>
    /// Fails the test unless the answer is 200, and returns the raw body so callers can compare
    /// exact JSON text.
    /// </summary>
    private static async Task<string> GetTextAsync(TestServer server, string path, string? user = Admin)
    {
        var response = await SendAsync(server, HttpMethod.Get, path, user);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task FirstSignInCreatesTheAdminAndLaterUnknownUsersAreRefused()
    {
        await using var server = TestServer.Start();
        // No credentials give 401 with a Basic challenge. A name that is not an email address is
        // refused even on an empty server, so it never becomes the admin.
        var anonymous = await SendAsync(server, HttpMethod.Get, "ui-api/screenshotsSettings", user: null);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(server, HttpMethod.Get, "ui-api/setup", user: "not-an-email")).StatusCode);

        // The first valid sign-in on an empty server creates exactly one user and gives it the
        // SysAdmin role.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, HttpMethod.Get, "ui-api/screenshotsSettings")).StatusCode);
        var admin = Assert.Single(await server.Resolve<IUserDatabase>().GetAllUsersAsync(default));
        Assert.Contains(Oblatix.ManicTime.Server.Security.Roles.SysAdmin, server.Resolve<ServerRoleDatabase>().GetRoles(admin.UserId));

        // Once an admin exists, an unknown address is refused, and so is the admin's address with
        // a wrong password.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(server, HttpMethod.Get, "ui-api/setup", user: "other@example.com")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(server, HttpMethod.Get, "ui-api/setup", password: "wrong")).StatusCode);
    }

    [Fact]
    public async Task ScreenshotSettingsAreReadAndSaved()
    {
        await using var server = TestServer.Start();
        // The defaults are screenshots off, with no folder and no retention days; property names
        // come out camel-cased.
        Assert.Equal("""{"enabled":false,"dir":null,"keepDays":null}""", await GetTextAsync(server, "ui-api/screenshotsSettings"));

        await SendAsync(server, HttpMethod.Post, "ui-api/screenshotsSettings", form: new()
            { ["screenshotsEnabled"] = "true", ["path"] = "/shots", ["isPathDefault"] = "false", ["daysLimitValue"] = "5" });
        Assert.Equal("""{"enabled":true,"dir":"/shots","keepDays":5}""", await GetTextAsync(server, "ui-api/screenshotsSettings"));

        // Posting only the flag turns screenshots off but keeps the stored folder and days.
        await SendAsync(server, HttpMethod.Post, "ui-api/screenshotsSettings", form: new() { ["screenshotsEnabled"] = "false" });
        Assert.Equal("""{"enabled":false,"dir":"/shots","keepDays":5}""", await GetTextAsync(server, "ui-api/screenshotsSettings"));

        // Under OpenID Connect the read shows screenshots off with no folder or days, even after a
        // post that asks to enable them.
        await Users.SetGlobalAsync(server, "AuthenticationType", UserTypes.OpenIdConnect);
        await SendAsync(server, HttpMethod.Post, "ui-api/screenshotsSettings", form: new() { ["screenshotsEnabled"] = "true", ["isPathDefault"] = "true" });
        Assert.Equal("""{"enabled":false,"dir":null,"keepDays":null}""", await GetTextAsync(server, "ui-api/screenshotsSettings"));
    }

    [Fact]
    public async Task UserWithoutTheRightIsForbidden()
    {
        await using var server = TestServer.Start();
        // Signing in as the admin first makes sure bob is not the first user, so he gets no admin
        // role.
        await SendAsync(server, HttpMethod.Get, "ui-api/setup");
        await Users.CreateUnlockedAsync(server, "bob@example.com");
        foreach (var method in new[] { HttpMethod.Get, HttpMethod.Post })
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(server, method, "ui-api/screenshotsSettings", "bob@example.com")).StatusCode);
        // The setup read, the setup download and the account check are refused to bob as well.
        foreach (var (method, path) in new[] { (HttpMethod.Get, "ui-api/setup"), (HttpMethod.Post, "ui-api/setup"), (HttpMethod.Get, "ui-api/setup/checkUser?clientUsername=" + Admin) })
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(server, method, path, "bob@example.com")).StatusCode);
    }

    [Fact]
    public async Task SetupContentIsShownWithoutThePasswordAndDownloadedForThisServer()
    {
        await using var server = TestServer.Start();
        // Before any deployment content is stored, the setup read answers 204 with no body.
        var empty = await SendAsync(server, HttpMethod.Get, "ui-api/setup");
        Assert.Equal(HttpStatusCode.NoContent, empty.StatusCode);

        await Users.SetGlobalAsync(server, "DeploymentContent", new DeploymentFileDto { Server = new ClientSettingsServerDto { Password = "secret" } });
        // The stored password is blanked in what the UI shows.
        Assert.Equal("""{"server":{"url":null,"password":null},"_override":null}""", await GetTextAsync(server, "ui-api/setup"));

        // The download is an attachment. Its url is this server's base address without the
        // trailing slash, its password is the stored one, and _override is forbid.
        var download = await SendAsync(server, HttpMethod.Post, "ui-api/setup");
        Assert.Equal("attachment", download.Content.Headers.ContentDisposition!.DispositionType);
        var file = JObject.Parse(await download.Content.ReadAsStringAsync());
        Assert.Equal((server.Client.BaseAddress!.ToString().TrimEnd('/'), "secret", "forbid"),
            ((string?)file["server"]!["url"], (string?)file["server"]!["password"], (string?)file["_override"]));
    }

    [Fact]
    public async Task CheckUserTellsTheClientAccountState()
    {
        await using var server = TestServer.Start();
        await SendAsync(server, HttpMethod.Get, "ui-api/setup");
        await Users.CreateAsync(server, "locked@example.com");
        // Names are URL-escaped, so an empty name still sends the parameter.
        var check = (string name) => GetTextAsync(server, "ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(name));

        Assert.Equal("\"Invalid\"", await check(""));
        Assert.Equal("\"Invalid\"", await check("nobody@example.com"));
        Assert.Equal("\"Locked\"", await check("Locked@example.com"));
        Assert.Equal("\"Valid\"", await check(Admin));

        // Under Windows authentication a bare name with no domain part is Invalid.
        await Users.SetGlobalAsync(server, "AuthenticationType", UserTypes.Windows);
        Assert.Equal("\"Invalid\"", await check("nodomain"));
    }
}
