/*
 * Checks settings scopes: an updater disposed without CommitAsync drops its changes, a user scope
 * reads global values it does not set itself, and includeGlobal: false hides those global values.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class GlobalAppSettingsTests
{
    [Fact]
    public async Task UncommittedChangesAreDroppedAndUserScopeFallsBackToGlobal()
    {
        await using var server = TestServer.Start();
        var settings = server.Resolve<GlobalAppSettings>();
        // The updater sees its own change until it is disposed, but without CommitAsync the change
        // is never stored.
        using (var dropped = await settings.GetUpdaterForGlobalScopeAsync())
        {
            dropped.Set("Color", "red");
            Assert.Equal("red", dropped.Get<string>("Color"));
        }
        Assert.Null(settings.GetSnapshotForGlobalScope().Get<string>("Color"));

        await Users.SetGlobalAsync(server, "Color", "blue");
        using (var user = await settings.GetUpdaterAsync(SettingsScopes.User(1)))
        {
            Assert.Equal("blue", user.Get<string>("Color"));
            user.Set("Color", "green");
            await user.CommitAsync();
        }
        Assert.Equal("green", settings.GetSnapshot(SettingsScopes.User(1)).Get<string>("Color"));
        // User 2 has no value of its own, so without the global fallback the setting is null.
        Assert.Null(settings.GetSnapshot(SettingsScopes.User(2), includeGlobal: false).Get<string>("Color"));
        // Committing in user 1's scope left the global value unchanged.
        Assert.Equal("blue", settings.GetSnapshotForGlobalScope().Get<string>("Color"));
    }
}
