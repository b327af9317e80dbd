using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: the server's own accounts or an outside sign-in.
/// </summary>
public interface IUserSource
{
   string UserType { get; }
   string UserKey { get; }
   string Username { get; }

   Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public class UserDetails
{
   public string Name { get; set; }
}

/// <summary>
/// The user types; the first is the server's own accounts.
/// </summary>
public static class UserTypes
{
   public const string ManicTime = "ManicTime";
   public const string Windows = "Windows";
   public const string OpenIdConnect = "OpenIdConnect";
}

public static class UserTypeAndKey
{
   public static string Format(string userType, string userKey) => userType + ":" + userKey;
}

/// <summary>
/// An own account as a request names it: the username is an e-mail address and, lower-cased, the
/// key.
/// </summary>
public class ManicTimeUser(string username, string displayName = null, string password = null, string token = null,
   string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null) : IUserSource
{
   public string UserType => UserTypes.ManicTime;
   public string UserKey => Username?.ToLowerInvariant();
   public string Username { get; } = username;
   public string DisplayName { get; } = displayName ?? username;
   public string Password { get; } = password;
   public string Token { get; } = token;
   public string CookieSecret { get; } = cookieSecret;
   public string LockSecret { get; } = lockSecret;
   public string PasswordResetSecret { get; } = passwordResetSecret;
   public DateTime? PasswordResetDate { get; set; }

   public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

   public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
      Task.FromResult(new UserDetails { Name = DisplayName });
}

public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);

public class UserNotFoundException() : Exception("User not found.");

/// <summary>
/// Secrets are kept Base64-encoded so they can be compared with what a request sends;
/// HashLockSecret gives the SHA-256 form a client proves a lock secret with.
/// </summary>
public static class LockSecretHasher
{
   public static string Hash(string secret) => Encode(secret);

   public static string HashLockSecret(string lockSecret) => lockSecret.ToSha256String();

   public static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

   public static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

   public static string GetStringFromBase64(string value) => Decode(value);
}

public static class Sha256Extensions
{
   /// <summary>
   /// The lower-case hex SHA-256 of the UTF-8 text.
   /// </summary>
   public static string ToSha256String(this string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
