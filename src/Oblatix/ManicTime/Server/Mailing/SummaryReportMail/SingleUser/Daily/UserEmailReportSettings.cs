/*
 * Removes the daily single-user report mail setting through a global settings updater and logs the
 * removal.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public static class UserEmailReportSettings
{
   private const string DailyReportMailKey = "SingleUserDailyReportMail";

   /// <summary>
   /// Drops the user's daily summary mail subscription from the updater's scope.
   /// </summary>
   public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater settings, int userId, ILogger logger)
   {
      // Deletes and logs only when the key exists; userId appears only in the log message.
      if (settings.GetAllRootKeys().Contains(DailyReportMailKey))
      {
         settings.Delete(DailyReportMailKey);
         logger.LogInformation("Removed the daily report mail of user {UserId}", userId);
      }
   }
}
