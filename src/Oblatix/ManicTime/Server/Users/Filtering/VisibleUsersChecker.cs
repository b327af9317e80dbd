/*
 * Decides which users the current user may see. A null id list means all users, and an empty list
 * returns empty at once. Under multitenancy only the current user is ever returned. Otherwise
 * users are loaded from the database and returned in full when the token grants ViewUsers. Without
 * that, they are narrowed to the current user plus the team members the current user may view.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
   private readonly IUserAccessor _userAccessor;
   private readonly IUserDatabase _userDatabase;
   private readonly IMultitenancySettings _multitenancySettings;
   private readonly TeamMembersChecker _teamMembersChecker;
   private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

   public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserDatabase userDatabase,
      IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
   {
      _authorizationTokenAccessor = authorizationTokenAccessor;
      _userAccessor = userAccessor;
      _userDatabase = userDatabase;
      _multitenancySettings = multitenancySettings;
      _teamMembersChecker = teamMembersChecker;
   }


   /// <summary>
   /// Passing null means no id filter, so every user is a candidate.
   /// </summary>
   public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
   {
      var users = await GetUsersVisibleToCurrentUserAsync(null, cancellationToken)
         .ConfigureAwait(false);

      return users;
   }

   public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck,
      CancellationToken cancellationToken = default)
   {
      // True only for a non-null, empty array. A null list skips this check and falls through.
      if (userIdsToCheck?.Length == 0)
      {
         return [];
      }

      if (_multitenancySettings.Enabled)
      {
         // In multitenancy, only own user is visible, because each user has its own server.
         return userIdsToCheck is null || userIdsToCheck.Contains(_userAccessor.User.UserId)
            ? [_userAccessor.User]
            : [];
      }

      // Asking only about oneself skips the database and the permission check, and returns the
      // accessor's user object.
      if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
      {
         return [_userAccessor.User];
      }

      var users = userIdsToCheck is null
         ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
         : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

      if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
      {
         return users;
      }

      var otherTeamMembers = await _teamMembersChecker
         .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken)
         .ConfigureAwait(false);

      // Example: the user may view team members 5 and 7 and is user 3, so the set is {5,7,3}.
      // Users loaded for ids [3,7,9] then come back as 3 and 7.
      var returnUserIds = otherTeamMembers.Select(x => x.UserId)
                             .Append(_userAccessor.User.UserId).ToHashSet();

      return users.Where(x => returnUserIds.Contains(x.UserId)).ToArray();
   }
}
