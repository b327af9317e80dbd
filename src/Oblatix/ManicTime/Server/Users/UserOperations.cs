using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.ProductivityAndCategoryData.Assignments;
using Oblatix.ManicTime.Server.Settings.Groups;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do to a user.
/// </summary>
public enum ServerUserOperation
{
   ChangeEmail,
   Delete,
   Activate,
   EditGroups,
   EditTeams,
   EditAnnualLeaves,
   EditAssignments
}

/// <summary>
/// The rules that need no stored data: e-mail changes only where the server signs in its own
/// accounts, nobody deletes themselves, and an archived user is activated only while a seat is free.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
   public IEnumerable<ServerUserOperation> GetAllowedOperations(ServerUser user)
   {
      if (authenticationType == UserTypes.ManicTime)
         yield return ServerUserOperation.ChangeEmail;
      if (user.UserId != currentUserId)
         yield return ServerUserOperation.Delete;
      if (user.Archived && isUserCountBelowLicenseLimit)
         yield return ServerUserOperation.Activate;
   }
}

/// <summary>
/// The operations for many users: the rules of UserAllowedOperationsBuilder, and, from stored data,
/// editing the groups, teams, annual leaves and assignments a user has. Once users are loaded, a
/// user not among them gets none.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
{
   private readonly GroupOperationLoader _groupLoader;
   private readonly Team[] _teams = [];
   private readonly AnnualLeave[] _annualLeaves = [];
   private readonly Assignment[] _assignments = [];
   private HashSet<int> _loadedUserIds;

   public UsersAllowedOperationsBuilder(int currentUserId, GroupOperationLoader groupLoader, IEnumerable<Team> teams,
      IEnumerable<AnnualLeave> annualLeaves, IEnumerable<Assignment> assignments)
      : this(new UserAllowedOperationsBuilder(null, currentUserId, false))
   {
      _groupLoader = groupLoader;
      _teams = teams.ToArray();
      _annualLeaves = annualLeaves.ToArray();
      _assignments = assignments.ToArray();
   }

   public void LoadUsers(IEnumerable<ServerUser> users) => _loadedUserIds = users.Select(u => u.UserId).ToHashSet();

   public IReadOnlySet<ServerUserOperation> For(ServerUser user) => GetAllowedOperations(user);

   public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
   {
      var operations = new HashSet<ServerUserOperation>();
      if (_loadedUserIds != null && !_loadedUserIds.Contains(user.UserId))
         return operations;

      operations.UnionWith(userBuilder.GetAllowedOperations(user));
      if (_groupLoader?.IsGroupMember(user.UserId) == true)
         operations.Add(ServerUserOperation.EditGroups);
      if (_teams.Any(t => t.Members.Any(m => m.UserId == user.UserId)))
         operations.Add(ServerUserOperation.EditTeams);
      if (_annualLeaves.Any(a => a.UserId == user.UserId))
         operations.Add(ServerUserOperation.EditAnnualLeaves);
      if (_assignments.Any(a => a.UserId == user.UserId))
         operations.Add(ServerUserOperation.EditAssignments);
      return operations;
   }
}
