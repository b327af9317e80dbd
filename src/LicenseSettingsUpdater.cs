/*
 * Writes a license holder's display name into the global client settings. For licensed holders it
 * first checks that terms exist for the holder's name and email. It then opens a global-scope
 * settings updater, replaces the Licensing section inside the serialized global settings and
 * commits the change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseSettingsUpdater
{
    public LicenseSettingsUpdater(GlobalAppSettings config, LicenseDataProvider licenseDataProvider)
    {
        _config = config;
        _licenseDataProvider = licenseDataProvider;
    }

    public async Task UpdateLicenseAsync(LicenseHolder holder, CancellationToken cancellationToken = default)
    {
        // Only licensed holders are looked up; every other kind skips the lookup and is written
        // straight away.
        if (holder.Kind == LicenseKind.Licensed)
        {
            var terms = _licenseDataProvider.FindTerms(holder.Name, holder.Email);
            if (terms == null)
            {
                // Throws before any settings updater is opened, so nothing is written when no
                // terms match.
                throw new InvalidOperationException();
            }
        }

        var license = new ClientSettingsLicensingDto
        {
            License = holder.ToDisplayName()
        };
        // The updater is disposed when the method ends, so the read, the set and the commit must
        // all happen while it is open.
        using var cs = await _config.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var settings = cs.GetClientSettings();
        var newSettings = new DynamicSettings(settings.Global)
            .Update(nameof(ClientSettingsFull.Licensing), license)
            .Serialize();
        // The record copy keeps all other settings and swaps only the Global part; nothing is
        // stored until CommitAsync runs.
        cs.SetClientSettings(settings with { Global = newSettings });
        await cs.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private readonly GlobalAppSettings _config;
    private readonly LicenseDataProvider _licenseDataProvider;
}
