/*
 * Checks UI request handling. UiRequestAuthenticationMiddleware signs a user in only for request
 * types marked as needing it. Async item streams are written as newline-delimited camelCase JSON
 * and stop when cancelled. Data-moving records copy their source values.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;

namespace Server.Tests;

/// <summary>
/// Marked as needing an authenticated user; OpenUiRequest below has the attribute with no access
/// given.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public class SignedInUiRequest;

[UiRequest]
public class OpenUiRequest;

public class UiTests
{
    /// <summary>
    /// Yields two items with a delay between them, so a test can cancel while the second is still
    /// pending.
    /// </summary>
    private static async IAsyncEnumerable<object> Items(TimeSpan delayBeforeSecond = default, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        yield return new { Name = "a", Count = 1 };
        await Task.Delay(delayBeforeSecond, cancellationToken);
        yield return new { Name = "b", Count = 2 };
    }

    [Fact]
    public async Task UiRequestsAuthenticateOnlyWhenTheirTypeAsksForIt()
    {
        await using var server = TestServer.Start();
        await Users.CreateUnlockedAsync(server, "ann@example.com");
        using var scope = server.App.Services.CreateScope();
        async Task<bool> IsAuthenticated(string requestName)
        {
            var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            // These route values are what the UiRequests controller's Post action would see; the
            // request name picks the request type.
            context.Request.RouteValues = new RouteValueDictionary { ["controller"] = "UiRequests", ["action"] = "Post", ["requestName"] = requestName };
            context.Request.Headers.Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ann@example.com:" + Users.Password));
            var passedOn = false;
            // The next step only records that it ran, so the test checks that the request is
            // passed on whether or not the user was signed in.
            await new UiRequestAuthenticationMiddleware(_ =>
            {
                passedOn = true;
                return Task.CompletedTask;
            }).Invoke(context);
            Assert.True(passedOn);
            return context.User.Identity?.IsAuthenticated == true;
        }

        // The lookup accepts the camel-cased type name.
        Assert.True(await IsAuthenticated("signedInUiRequest"));
        Assert.False(await IsAuthenticated(nameof(OpenUiRequest)));
        // An unknown name is passed on without signing in rather than refused.
        Assert.False(await IsAuthenticated("Unknown"));
    }

    [Fact]
    public async Task ItemsAreWrittenAsNdJsonLines()
    {
        using var stream = new MemoryStream();
        await Items().WriteToNdJsonStreamAsync(stream);
        // Each item becomes one JSON line ending in a newline, with camelCase names.
        Assert.Equal("{\"name\":\"a\",\"count\":1}\n{\"name\":\"b\",\"count\":2}\n", Encoding.UTF8.GetString(stream.ToArray()));
    }

    [Fact]
    public async Task CancellationStopsAfterTheCurrentLine()
    {
        using var stream = new MemoryStream();
        // After 100 ms the infinite delay before the second item is cancelled.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Items(Timeout.InfiniteTimeSpan).WriteToNdJsonStreamAsync(stream, cts.Token));
        // The first line is already written and stays; nothing of the second is written.
        Assert.Equal("{\"name\":\"a\",\"count\":1}\n", Encoding.UTF8.GetString(stream.ToArray()));
    }

    [Fact]
    public void DefaultFormatterWritesCamelCaseJson()
    {
        Assert.True(UiRequestJsonOutputFormatter.Default.SerializerOptions.PropertyNamingPolicy == System.Text.Json.JsonNamingPolicy.CamelCase);
    }

    [Fact]
    public void DataMovingRecordsCopyTheirSource()
    {
        var time = DateTimeOffset.UtcNow;
        var screenshot = ScreenshotDocumentsResource.Create(null, "env", time, 4);
        Assert.Equal((null, "env", time, 4L), (screenshot.OpenIdConnectUserId, screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));

        var report = new SharedReport { Id = 2, Hash = "h", Name = "n", TagCombinations = ["t"], BillableFilterType = 1 };
        var resource = SharedReportResource.Create(report);
        Assert.Equal((2, "h", "n", 1), (resource.Id, resource.Hash, resource.Name, resource.BillableFilterType));
        // The tag list is the same instance, not a copy.
        Assert.Same(report.TagCombinations, resource.TagCombinations);
    }
}
