/*
 * Builds users and requests for the tests. CreateAsync registers a locked user with lock secret
 * "lock", and CreateUnlockedAsync proves the stored hash of that secret to unlock it.
 * SetGlobalAsync writes one global setting and SignIn opens a user context. ExternalUser supplies
 * an OpenID Connect identity.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// Users made through UserService as a client makes them: created locked with a lock secret, then
/// unlocked with a password.
/// </summary>
public static class Users
{
    /// <summary>
    /// Default password for Unlocking, checked against the stored hash by the tests.
    /// </summary>
    public const string Password = "Pa55word!";

    /// <summary>
    /// An unlock request proving the stored lock secret.
    /// </summary>
    public static ManicTimeUser Unlocking(string email, string storedLockSecret, string password = Password) =>
        new(email, null, password, LockSecretHasher.Encode("token"), LockSecretHasher.Encode("cookie"), LockSecretHasher.HashLockSecret(storedLockSecret));

    public static Task<ServerUser> CreateAsync(TestServer server, string email)
    {
        var service = server.Resolve<UserService>();
        // The secret "lock" ends up stored as "lock".ToSha256String(), which callers must pass to
        // Unlocking.
        return service.CreateUserAsync(service.CreateUserSource(email, lockSecret: "lock"), default);
    }

    public static async Task<ServerUser> CreateUnlockedAsync(TestServer server, string email)
    {
        await CreateAsync(server, email);
        // The null-forgiving operator holds because the proof is the correct stored secret.
        return (await server.Resolve<UserService>().UnlockUserAsync(Unlocking(email, "lock".ToSha256String()), default))!;
    }

    public static async Task SetGlobalAsync<T>(TestServer server, string key, T value)
    {
        using var updater = await server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    public static IDisposable SignIn(TestServer server, ServerUser user, params Roles[] roles) =>
        server.Resolve<IUserContextScopeFactory>().Create(new UserContext(user, AuthorizationToken.FromRoles(roles), SettingsScopes.Global));
}

/// <summary>
/// A user from an outside sign-in.
/// </summary>
public class ExternalUser(string key, string name) : IUserSource
{
    public string UserType => UserTypes.OpenIdConnect;
    public string UserKey => key;
    public string Username => name;

    /// <summary>
    /// Ignores the timeout and cancellation token and completes at once, appending " Display" to
    /// the name.
    /// </summary>
    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails { Name = name + " Display" });
}
