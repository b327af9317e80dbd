using System.Security.Claims;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Makes the signed-in user, with the rights of the user's server roles, the request's user
/// context, and answers an operation the user may not do with 403.
/// </summary>
public class UserContextMiddleware(RequestDelegate next)
{
   public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
      IUserContextScopeFactory userContextScopeFactory)
   {
      UserContext userContext = null;
      if (int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
      {
         var user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), context.RequestAborted)).SingleOrDefault();
         userContext = user == null ? null : new UserContext(user, AuthorizationToken.FromRoles(serverRoleDatabase.GetRoles(userId)), SettingsScopes.Global);
      }

      using (userContext == null ? null : userContextScopeFactory.Create(userContext))
      {
         try
         {
            await next(context);
         }
         catch (UnauthorizedAccessException) when (!context.Response.HasStarted)
         {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
         }
      }
   }
}
