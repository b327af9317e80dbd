/*
 * Declares lookups of Windows users by name, security identifier or batch of names. Every lookup
 * is marked Windows-only, while AdDomain is available on any platform.
 */
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

public interface IWindowsUserFinder
{
   /// <summary>
   /// The directory domain set as ActiveDirectory:Domain, or null.
   /// </summary>
   string AdDomain { get; }

   [SupportedOSPlatform("windows")]
   WindowsUser? Find(string username);

   [SupportedOSPlatform("windows")]
   WindowsUser? FindBySecurityId(string securityIdentifier);

   /// <summary>
   /// Entries of the result may be null.
   /// </summary>
   [SupportedOSPlatform("windows")]
   Task<WindowsUser?[]> GetFilteredUsersByUsernamesBatched(ISet<string> usernames, CancellationToken cancellationToken);

   [SupportedOSPlatform("windows")]
   Task<WindowsUser[]> GetAllWindowsUsers(string username, CancellationToken cancellationToken);
}
