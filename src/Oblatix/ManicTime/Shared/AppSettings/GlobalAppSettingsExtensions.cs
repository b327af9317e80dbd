using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsExtensions
{
   /// <summary>
   /// One of UserTypes' names; the server's own accounts when unset.
   /// </summary>
   public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) =>
      settings.Get<string>("AuthenticationType") ?? UserTypes.ManicTime;

   public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool>("MultitenancyEnabled");
}
