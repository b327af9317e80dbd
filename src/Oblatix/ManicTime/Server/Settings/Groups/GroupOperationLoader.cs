using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings.Groups;

/// <summary>
/// A named group of users, stored in the global settings.
/// </summary>
public record UserGroup(string Name, int[] UserIds, bool Hidden = false);

public class GroupOperationsReader(GlobalAppSettings globalAppSettings)
{
   public UserGroup[] ReadGroups() => globalAppSettings.GetSnapshotForGlobalScope().Get<UserGroup[]>("UserGroups") ?? [];
}

/// <summary>
/// Hidden groups don't count for user operations.
/// </summary>
public class GroupFilter
{
   public bool Includes(UserGroup group) => !group.Hidden;
}

/// <summary>
/// The members of the groups that count, read once for a batch of users.
/// </summary>
public class GroupOperationLoader
{
   private readonly HashSet<int> _groupMembers;

   private GroupOperationLoader(HashSet<int> groupMembers)
   {
      _groupMembers = groupMembers;
   }

   public static GroupOperationLoader Create(GroupFilter groupFilter, GroupOperationsReader groupOperationsReader) =>
      new(groupOperationsReader.ReadGroups().Where(groupFilter.Includes).SelectMany(g => g.UserIds).ToHashSet());

   public bool IsGroupMember(int userId) => _groupMembers.Contains(userId);
}
