using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// The stored screenshots: a folder per user under the screenshots folder, which is the configured
/// one or Screenshots in the data folder.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
   public Task DeleteScreenshotsForUserAsync(string userFolder, CancellationToken cancellationToken)
   {
      var snapshot = globalAppSettings.GetSnapshotForGlobalScope();
      var dir = new DirectoryInfo(Path.Combine(snapshot.GetScreenshotsSettings().Dir ?? Path.Combine(snapshot.DataDir(), "Screenshots"), userFolder));
      if (dir.Exists)
         dir.Delete(true);
      return Task.CompletedTask;
   }
}
