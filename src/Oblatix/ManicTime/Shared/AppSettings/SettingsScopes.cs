using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class SettingsScopes
{
   public static readonly SettingsScope[] Global = [];

   /// <summary>
   /// The scopes of the current user context; global without one.
   /// </summary>
   public static SettingsScope[] Current => UserContext.Current?.SettingsScopes ?? Global;

   public static SettingsScope[] User(int userId) => [new SettingsScope("User", userId.ToString())];
}
