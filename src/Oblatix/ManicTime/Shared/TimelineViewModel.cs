namespace Oblatix.ManicTime.Shared;

/// <summary>
/// One timeline of a database.
/// </summary>
public class TimelineViewModel
{
	public string TimelineKey { get; set; }
	public string DisplayName { get; set; }
}
