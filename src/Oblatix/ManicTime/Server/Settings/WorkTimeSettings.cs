/*
 * Reads and writes the list of custom work times under one global settings key; each work time
 * lists the users whose summaries use it.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// A custom work time and the users whose summaries use it.
/// </summary>
public class CustomWorkTime
{
   public string Name { get; set; }
   public List<CustomWorkTimeSummaryUser> CustomWorkTimeSummaryUsers { get; set; } = [];
}

public class CustomWorkTimeSummaryUser
{
   public int UserId { get; set; }
}

public static class WorkTimeSettingsExtensions
{
   private const string WorkTimeCustomWorkTimeKey = "WorkTimeCustomWorkTime";

   /// <summary>
   /// A missing setting reads as an empty list, so callers need no null check.
   /// </summary>
   public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
      settings.Get<List<CustomWorkTime>>(WorkTimeCustomWorkTimeKey) ?? [];

   /// <summary>
   /// Replaces the whole stored list under the key.
   /// </summary>
   public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater settings, List<CustomWorkTime> workTimes) =>
      settings.Set(WorkTimeCustomWorkTimeKey, workTimes);
}
