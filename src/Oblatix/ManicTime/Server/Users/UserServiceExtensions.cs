/*
 * Single-user form of the batch GetAllowedOperationsAsync. It wraps the user in a one-element
 * array and returns the operation set of the only result entry. Single throws unless there is
 * exactly one entry.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
   public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService,
      ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
   {
      var result =
         await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken)
            .ConfigureAwait(false);
      return result.Single().Value;
   }
}
