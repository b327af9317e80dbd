/*
 * Checks how licence settings are read from and written to the global client settings. Resolve
 * throws when no Licensing entry is stored, and an empty Licensing entry resolves to no licence.
 * An update for a holder without terms throws and leaves the stored text untouched. The key hash
 * depends only on its key.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class LicenseTests
{
    /// <summary>
    /// Stores the given JSON as the global client settings and commits it.
    /// </summary>
    private static async Task StoreGlobalClientSettings(TestServer server, string global)
    {
        using var updater = await server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.SetClientSettings(new ClientSettings(global));
        await updater.CommitAsync();
    }

    [Fact]
    public async Task WithoutLicensingSettingsResolveRefuses()
    {
        await using var server = TestServer.Start();
        var resolver = server.Resolve<LicenseResolver>();
        Assert.Throws<InvalidOperationException>(resolver.Resolve);
        // ReadSafe gives null where Resolve throws.
        Assert.Null(resolver.ReadSafe());
    }

    [Fact]
    public async Task LicensingEntryWithoutLicenceResolvesToNull()
    {
        await using var server = TestServer.Start();
        await StoreGlobalClientSettings(server, """{"Licensing":{}}""");
        Assert.Null(server.Resolve<LicenseResolver>().Resolve());
    }

    [Fact]
    public async Task UpdateForHolderWithoutTermsIsRefusedAndChangesNothing()
    {
        await using var server = TestServer.Start();
        const string global = """{"Other":1,"Licensing":{"License":null}}""";
        await StoreGlobalClientSettings(server, global);

        // No terms are found for this holder, so the update throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            server.Resolve<LicenseSettingsUpdater>().UpdateLicenseAsync(LicenseHolder.Create(" Ann ", "ann@example.com")));

        var settings = server.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope().GetClientSettings();
        // The stored text is compared exactly, which shows the failed update did not rewrite it.
        Assert.Equal(global, settings.Global);
    }

    [Fact]
    public void HashIsStablePerKey()
    {
        Assert.Equal(LicenseKeyHashGenerator.GenerateHash("key-1"), LicenseKeyHashGenerator.GenerateHash("key-1"));
        Assert.NotEqual(LicenseKeyHashGenerator.GenerateHash("key-1"), LicenseKeyHashGenerator.GenerateHash("key-2"));
    }
}
