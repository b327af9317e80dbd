namespace Oblatix.ManicTime.Shared.AppSettings;

public static class SettingsScopes
{
   public static readonly SettingsScope[] Global = [];

   public static SettingsScope[] Current => Global;

   public static SettingsScope[] User(int userId) => [new SettingsScope("User", userId.ToString())];
}
