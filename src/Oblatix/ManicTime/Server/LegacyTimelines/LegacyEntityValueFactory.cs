/*
 * Builds EntityValues for legacy folders, groups, group lists and activities from their resources.
 * Pairs parsed from text data by LegacyEntityTextDataHelper are merged with the resource fields.
 * References to other entities are resolved to numeric entity ids through dictionaries of Change
 * keyed by resource id.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            new("name", folder.DisplayName),
            new("color", folder.Color),
            new("key", folder.DisplayKey)
        );
    }

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var textDataValues = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // Falls back to DisplayName only when the text data has no non-null name entry.
        if (textDataValues.All(a => a.Key != "name" || a.Value == null))
        {
            textDataValues = textDataValues.Append(new("name", group.DisplayName)).ToArray();
        }
        return EntityValues.CreateNonNullValues([
            .. textDataValues,
            new("color", group.Color),
            new("skipColor", group.SkipColor),
            new("icon16", group.Icon16),
            new("icon32", group.Icon32),
            new("folderId", group.FolderId != null ? (int?)folders[group.FolderId].EntityId : null),
            new("key", group.DisplayKey)
        ]);
    }

    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        return EntityValues.CreateNonNullValues(
            new("color", groupList.Color),
            new("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray())
        );
    }

    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups,
        Dictionary<string, Change> groupLists)
    {
        // Activities whose start and end do not form a valid interval are skipped by returning
        // null.
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null)
        {
            return null;
        }
        // The name is appended after the text data pairs, and when setName is false its value is
        // null.
        var textDataValues = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData).Append(new("name", setName ? activity.DisplayName : null));
        return EntityValues.CreateNonNullValues([
            .. textDataValues,
            new("groupId", activity.GroupId != null ? (int?)groups[activity.GroupId].EntityId : null),
            new("groupListId", activity.GroupListId != null ? (int?)groupLists[activity.GroupListId].EntityId : null),
            new("isActive", activity.IsActive),
            timeInterval.CreateFieldValue()
        ]);
    }
}
