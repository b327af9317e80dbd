using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

/// <summary>
/// Members of a team may see each other: for ViewUsers, the other members of the current user's
/// teams; a team grants no other operation.
/// </summary>
public class TeamMembersChecker(TeamDatabase teamDatabase, IUserAccessor userAccessor)
{
   public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
   {
      var userId = userAccessor.User.UserId;
      if (operation != Operation.ViewUsers)
         return [];

      var teams = await teamDatabase.GetAllAsync(cancellationToken);
      return teams.Where(t => t.Members.Any(m => m.UserId == userId))
         .SelectMany(t => t.Members).Where(m => m.UserId != userId).ToArray();
   }
}
