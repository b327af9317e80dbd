/*
 * Plain data holder describing one timeline database on the admin settings page: its users,
 * device, timeline count, last update time, versions, permission flags and screenshot diagnostics.
 * It has no logic, and nothing in it checks that the fields agree with each other.
 */
using System;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class DatabaseViewModel
{
	public string DatabaseId { get; set; }
	public string[] Usernames { get; set; }
	public string[] UserDisplayNames { get; set; }
	public string DeviceDisplayName { get; set; }
	public int NoOfTimelines { get; set; }
	public DateTime UpdatedUtcTime { get; set; }
	public string[] Versions { get; set; }
	/// <summary>
	/// The permission flags are stored exactly as they are set, and nothing here ties them to
	/// IsServerDatabase.
	/// </summary>
	public bool CanRename { get; set; }
	public bool CanDelete { get; set; }
	public bool IsServerDatabase { get; set; }
	public TimelineViewModel[] Timelines { get; set; }
	public ScreenshotsDiagnosticsViewModel[] ScreenshotsDiagnostics { get; set; }
}
