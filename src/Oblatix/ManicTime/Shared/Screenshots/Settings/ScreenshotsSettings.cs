/*
 * Keeps screenshot settings as one JSON value under the "ScreenshotsSettings" root key. Reading an
 * unset value gives a disabled, unconfigured default with null folder, format and keep days.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Screenshot settings: Dir null means the default folder, KeepDays null keeps them all.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string Dir, string Format, int? KeepDays, bool IsConfigured);

public static class ScreenshotsSettingsExtensions
{
   private const string ScreenshotsSettingsKey = "ScreenshotsSettings";

   public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
      settings.Get<ScreenshotsSettings>(ScreenshotsSettingsKey) ?? new ScreenshotsSettings(false, null, null, null, false);

   public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater settings, ScreenshotsSettings screenshotsSettings) =>
      settings.Set(ScreenshotsSettingsKey, screenshotsSettings);

   /// <summary>
   /// Reads the current value, including this updater's pending changes, and writes it back with
   /// only Enabled changed; nothing is stored until commit.
   /// </summary>
   public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater settings, bool enabled) =>
      settings.SetScreenshotsSettings(settings.GetScreenshotsSettings() with { Enabled = enabled });
}
