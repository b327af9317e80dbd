using Oblatix.ManicTime.Server.LicenseService;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings.SystemLevel;

/// <summary>
/// The server-wide licence settings, as stored in the global settings.
/// </summary>
public class ApplicationSettingsManager(GlobalAppSettings globalAppSettings)
{
   public LicenseType? LicenseType => globalAppSettings.GetSnapshotForGlobalScope().Get<LicenseType?>("LicenseType");

   public ApplicationConfig Config => globalAppSettings.GetSnapshotForGlobalScope().Get<ApplicationConfig>("ApplicationConfig") ?? new ApplicationConfig();

   /// <summary>
   /// The machine the server runs on.
   /// </summary>
   public string HardwareId => Environment.MachineName;
}

public class ApplicationConfig
{
   /// <summary>
   /// The hardware key a trial is registered to, when it is not this machine's.
   /// </summary>
   public string HardwareKey { get; set; }
}
