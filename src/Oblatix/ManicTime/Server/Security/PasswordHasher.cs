using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Salted password hashes, made and checked by ASP.NET Core's password hasher.
/// </summary>
public class PasswordHasher
{
   private readonly PasswordHasher<ServerUser> _hasher = new();

   public string HashPassword(string password) => _hasher.HashPassword(null, password);

   public bool VerifyPassword(string passwordHash, string password) =>
      passwordHash != null && _hasher.VerifyHashedPassword(null, passwordHash, password) != PasswordVerificationResult.Failed;
}

public class TokenGenerator
{
   /// <summary>
   /// 32 random bytes as Base64 text.
   /// </summary>
   public string Generate() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
