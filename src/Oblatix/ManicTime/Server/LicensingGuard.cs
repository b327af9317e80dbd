using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server;

internal static class LicensingGuard
{
    /// <summary>
    /// Refuses when no licensing settings are stored at all; an entry without a licence string
    /// passes.
    /// </summary>
    public static void Check(ClientSettingsLicensingDto licensing)
    {
        if (licensing == null)
        {
            throw new InvalidOperationException("No licensing settings are stored.");
        }
    }
}
