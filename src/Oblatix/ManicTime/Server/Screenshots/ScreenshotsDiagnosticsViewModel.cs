namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// The screenshots kept for one user of a database.
/// </summary>
public class ScreenshotsDiagnosticsViewModel
{
	public string Username { get; set; }
	public int ScreenshotCount { get; set; }
}
