/*
 * Represents a Windows account as a user source. It is keyed by its security identifier string and
 * carries a qualified username and optional directory attributes. Create builds one from a
 * WindowsIdentity and rejects null or an identity with no user SID. GetUserDetailsAsync resolves
 * the display name through an optional callback, which is given the SID and a token.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
   private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;
   public string UserType => "Windows";
   public string UserKey { get; }
   public string Username { get; }
   public string? SamAccountName { get; init; }
   public string? GivenName { get; init; }
   public string? Surname { get; init; }
   public string? DisplayName { get; init; }
   public string? EmailAddress { get; init; }

   public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
   {
      UserKey = securityId;
      Username = username;
      _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
   }

   public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
   {
      if (windowsIdentity == null)
      {
         throw new ArgumentNullException(nameof(windowsIdentity));
      }

      if (windowsIdentity.User == null)
      {
         throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
      }

      // The SID string becomes UserKey, and the identity's Name becomes Username.
      return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
   }

   public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
   {
      var displayName = Username;

      if (_getDisplayNameBySidAsync != null)
      {
         // The linked source cancels the lookup when either the caller cancels or the timeout
         // elapses. It is disposed when the method leaves.
         using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         cts.CancelAfter(timeout);
         // Whatever the callback returns, null included, becomes the name. The username is used
         // only when no callback was supplied.
         displayName = await _getDisplayNameBySidAsync(UserKey, cts.Token);
      }

      return new UserDetails {Name = displayName};
   }
}
