/*
 * Property bags for legacy timeline folders, groups, group lists and activities, nearly all
 * nullable. Records point to one another by id strings: a group's FolderId, a group list's
 * GroupIds, and an activity's GroupId and GroupListId.
 */
namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// Records of a legacy timeline, as read before they are turned into change-log values.
/// </summary>
public class FolderResource
{
   public string? DisplayName { get; set; }
   public string? Color { get; set; }
   public string? DisplayKey { get; set; }
}

public class GroupResource
{
   public string? DisplayName { get; set; }
   public string? TextData { get; set; }
   public string? Color { get; set; }
   /// <summary>
   /// Nullable, so a missing value differs from false.
   /// </summary>
   public bool? SkipColor { get; set; }
   public string? Icon16 { get; set; }
   public string? Icon32 { get; set; }
   public string? FolderId { get; set; }
   public string? DisplayKey { get; set; }
}

public class GroupListResource
{
   public string? Color { get; set; }
   /// <summary>
   /// Starts empty, not null.
   /// </summary>
   public string[] GroupIds { get; set; } = [];
}

public class ActivityResource
{
   public string? DisplayName { get; set; }
   public string? TextData { get; set; }
   /// <summary>
   /// Both ends may be null independently.
   /// </summary>
   public DateTime? StartTime { get; set; }
   public DateTime? EndTime { get; set; }
   public string? GroupId { get; set; }
   public string? GroupListId { get; set; }
   public bool? IsActive { get; set; }
}
