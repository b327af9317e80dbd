/*
 * Authenticates requests that carry an HTTP Basic Authorization header by decoding the e-mail and
 * password and checking them against the user database. A request without such a header gets no
 * result, so other schemes can still run, while bad Base64 or unknown credentials fail. On success
 * the ticket carries the user id and username as claims, and UserContextMiddleware later reads the
 * user id back from NameIdentifier. During initial setup, SignInAsync first creates and unlocks a
 * user for unknown credentials before the usual password check.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// HTTP Basic sign-in against the server's own accounts: an active, unlocked user whose password
/// matches. While the server is in its initial setup stage, an unknown e-mail address and password
/// create that user, who as the first user becomes the administrator.
/// </summary>
public class BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory loggerFactory, UrlEncoder encoder,
   IUserDatabase userDatabase, PasswordHasher passwordHasher, UserService userService, TokenGenerator tokenGenerator)
   : AuthenticationHandler<AuthenticationSchemeOptions>(options, loggerFactory, encoder)
{
   public const string SchemeName = "Basic";

   protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
   {
      if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != SchemeName)
         return AuthenticateResult.NoResult();

      try
      {
         var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':', 2);
         var user = credentials.Length == 2 ? await SignInAsync(credentials[0], credentials[1]) : null;
         if (user == null)
            return AuthenticateResult.Fail("Unknown user or wrong password.");

         var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], SchemeName);
         return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
      }
      catch (Exception ex) when (ex is FormatException or ArgumentException)
      {
         // Invalid Base64 becomes a failed sign-in rather than an error.
         return AuthenticateResult.Fail(ex);
      }
   }

   protected override Task HandleChallengeAsync(AuthenticationProperties properties)
   {
      // Tells the client to retry with Basic credentials.
      Response.Headers.WWWAuthenticate = SchemeName;
      return base.HandleChallengeAsync(properties);
   }

   private async Task<ServerUser> SignInAsync(string username, string password)
   {
      var cancellationToken = Context.RequestAborted;
      // Looks up the lower-cased name among ManicTime-type users, so the case of the typed address
      // doesn't matter.
      var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserTypes.ManicTime, username.ToLowerInvariant()), cancellationToken);
      var user = users.SingleOrDefault();
      if (user == null && await userService.IsInInitialSetupStageAsync(cancellationToken))
      {
         // The user is created with a random lock secret, then unlocked with the password and the
         // hash of that secret.
         var created = await userService.CreateUserAsync(new ManicTimeUser(username, lockSecret: tokenGenerator.Generate()), cancellationToken);
         user = await userService.UnlockUserAsync(new ManicTimeUser(username, null, password, tokenGenerator.Generate(), tokenGenerator.Generate(),
            LockSecretHasher.HashLockSecret(created.LockSecret)), cancellationToken);
      }

      // A user that is inactive or still has a lock secret is refused even with the right
      // password.
      return user is { IsActive: true, LockSecret: null } && passwordHasher.VerifyPassword(user.Password, password) ? user : null;
   }
}
