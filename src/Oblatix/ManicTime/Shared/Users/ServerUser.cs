using LiteDB;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user as the server stores it. The state-changing methods return a changed copy; the stored
/// row changes only when that copy is saved.
/// </summary>
public record ServerUser
{
   [BsonId(true)]
   public int UserId { get; set; }
   public string UserType { get; set; }
   public string UserKey { get; set; }
   public string Username { get; set; }
   public string Name { get; set; }
   public string GivenName { get; set; }
   public string Surname { get; set; }
   public UserEmail Email { get; set; }
   public string Tenant { get; set; }
   /// <summary>
   /// 1 for an own account made locked, 0 for a user from another source.
   /// </summary>
   public int State { get; set; }
   /// <summary>
   /// The password hash; null until the account is unlocked.
   /// </summary>
   public string Password { get; set; }
   public string AuthorizationToken { get; set; }
   public string CookieSecret { get; set; }
   /// <summary>
   /// Set while the account is locked; the user proves it to unlock.
   /// </summary>
   public string LockSecret { get; set; }
   public string PasswordResetSecret { get; set; }
   public DateTime? PasswordResetDate { get; set; }
   public string MailError { get; set; }
   public int? PrimaryTeamId { get; set; }
   /// <summary>
   /// Archived users are kept but may not sign in, for example when the licence has no free seat.
   /// </summary>
   public bool Archived { get; set; }
   public bool Deactivated { get; set; }
   public bool Deleted { get; set; }

   [BsonIgnore]
   public string DisplayName => Name;

   [BsonIgnore]
   public bool IsActive => !Archived && !Deactivated && !Deleted;

   public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string password,
      string authorizationToken, string cookieSecret, string lockSecret, int state, string tenant)
   {
      return new ServerUser
      {
         UserType = userType, UserKey = userKey, Username = username, Name = displayName, Password = password,
         AuthorizationToken = authorizationToken, CookieSecret = cookieSecret, LockSecret = lockSecret, State = state, Tenant = tenant
      };
   }

   public ServerUser Archive() => this with { Archived = true };

   public ServerUser Deactivate() => this with { Deactivated = true };

   public ServerUser Delete() => this with { Deleted = true };

   public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

   public ServerUser Unlock(string passwordHash, string authorizationToken, string cookieSecret) =>
      this with { LockSecret = null, Password = passwordHash, AuthorizationToken = authorizationToken, CookieSecret = cookieSecret };

   public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
      this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

   /// <summary>
   /// A new password and tokens; a pending reset is used up.
   /// </summary>
   public ServerUser ResetPassword(string passwordHash, string authorizationToken, string cookieSecret) =>
      (this with { Password = passwordHash, AuthorizationToken = authorizationToken, CookieSecret = cookieSecret }).RemoveResetPassword();

   public ServerUser ResetPasswordHard(string passwordHash, string authorizationToken, string cookieSecret) =>
      ResetPassword(passwordHash, authorizationToken, cookieSecret);

   public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

   public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

   public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

   public ServerUser Update(string username, string name, string userKey) => this with { Username = username, Name = name, UserKey = userKey };
}

public class UserEmail
{
   public UserEmail()
   {
   }

   public UserEmail(string email)
   {
      Email = email;
   }

   public string Email { get; set; }
}
