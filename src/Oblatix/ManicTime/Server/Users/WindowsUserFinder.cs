/*
 * Looks up Windows accounts on the local machine and in the domain, using the account management
 * directory API and identity translation, and builds WindowsUser objects. Name searches list every
 * user principal in the machine context, then in the domain context, and keep those whose account
 * name passes a predicate. Find and FindBySecurityId instead translate between account names and
 * SIDs. Users built by translation get GetDisplayNameAsync as their display-name callback. The
 * blocking directory work runs on the thread pool.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder(IConfiguration configuration) : IWindowsUserFinder
{
   /// <summary>
   /// Reads the ActiveDirectory:Domain key; the indexer gives null when the key is absent.
   /// </summary>
   public string AdDomain => configuration["ActiveDirectory:Domain"];

   /// <summary>
   /// One directory search per context for all names; a name without a match gives null, in the
   /// order of the names.
   /// </summary>
   [SupportedOSPlatform("windows")]
   public Task<WindowsUser?[]> GetFilteredUsersByUsernamesBatched(ISet<string> usernames, CancellationToken cancellationToken)
   {
      // The token only stops the work if it is cancelled before the work starts; the search itself
      // does not check it.
      return Task.Run(() =>
      {
         // Strips the domain part, so "CORP\alice" becomes "alice". The set ignores case, so
         // "A\Bob" and "b\bob" collapse into one name and one result slot.
         var samAccountNames = usernames.Select(u => u.Split('\\').Last()).ToHashSet(StringComparer.OrdinalIgnoreCase);
         // Materialized once, so each context is searched a single time for all names rather than
         // once per name.
         var found = FindPrincipals(samAccountNames.Contains).ToArray();
         // FirstOrDefault takes the first match, and machine accounts come before domain accounts
         // because the machine context is searched first.
         return samAccountNames.Select(name => found.FirstOrDefault(u => name.Equals(u.SamAccountName, StringComparison.OrdinalIgnoreCase))).ToArray();
      }, cancellationToken);
   }

   /// <summary>
   /// Every account, local or in the domain, whose account name is the name after the domain.
   /// </summary>
   [SupportedOSPlatform("windows")]
   public Task<WindowsUser[]> GetAllWindowsUsers(string username, CancellationToken cancellationToken)
   {
      var samAccountName = username.Split('\\').Last();
      return Task.Run(() => FindPrincipals(name => name.Equals(samAccountName, StringComparison.OrdinalIgnoreCase)).ToArray(), cancellationToken);
   }

   [SupportedOSPlatform("windows")]
   private IEnumerable<WindowsUser> FindPrincipals(Func<string, bool> isWanted)
   {
      // Machine accounts are yielded before domain accounts. Each context and searcher is disposed
      // once its principals have been enumerated.
      foreach (var contextType in new[] {ContextType.Machine, ContextType.Domain})
      {
         using var context = new PrincipalContext(contextType);
         // A UserPrincipal with only a context acts as a filter matching every user, so all users
         // are listed and filtering happens in memory through isWanted.
         using var searcher = new PrincipalSearcher(new UserPrincipal(context));
         foreach (var principal in searcher.FindAll().OfType<UserPrincipal>().Where(p => p.SamAccountName != null && isWanted(p.SamAccountName)))
         {
            // Username is the context name, a backslash and the account name, for example
            // "WS01\alice". No display-name callback is passed, so GetUserDetailsAsync on these
            // users returns the username.
            yield return new WindowsUser(principal.Sid.ToString(), principal.Context.Name + "\\" + principal.SamAccountName)
            {
               SamAccountName = principal.SamAccountName, GivenName = principal.GivenName, Surname = principal.Surname,
               DisplayName = principal.DisplayName, EmailAddress = principal.EmailAddress
            };
         }
      }
   }

   [SupportedOSPlatform("windows")]
   public WindowsUser? Find(string username)
   {
      // Names containing a backslash or @ are treated as already qualified. A bare "alice" becomes
      // the machine's NetBIOS domain, a backslash and "alice".
      var usernameWithDomain = username.Contains('\\') || username.Contains('@')
         ? username
         : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
      var ntAccount = new NTAccount(usernameWithDomain);
      try
      {
         // An unknown name makes Translate throw IdentityNotMappedException, a SystemException.
         // The catch below turns that, and any other system error, into null.
         return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
      }
      catch (SystemException)
      {
         return null;
      }
   }

   [SupportedOSPlatform("windows")]
   public WindowsUser? FindBySecurityId(string securityIdentifier)
   {
      // A malformed SID string throws from the SecurityIdentifier constructor and is not caught
      // here.
      return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
   }

   [SuppressMessage("ReSharper", "AccessToDisposedClosure")]
   [SupportedOSPlatform("windows")]
   public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
   {
      return Task.Run(() =>
      {
         try
         {
            // The machine context is tried before the domain, and the first non-null display name
            // wins. The token is checked before and after each blocking lookup because the lookup
            // cannot take it. A cancellation raised here is caught below, logged and turned into
            // null.
            var contextTypes = new[] {ContextType.Machine, ContextType.Domain};
            foreach (var contextType in contextTypes)
            {
               cancellationToken.ThrowIfCancellationRequested();
               // GetDisplayName logs and swallows its own errors, so a failure in the machine
               // context still lets the domain be tried.
               var displayName = GetDisplayName(securityIdentifier, contextType);
               cancellationToken.ThrowIfCancellationRequested();
               if (displayName != null)
               {
                  return displayName;
               }
            }
         }
         catch (Exception ex)
         {
            ApplicationLog.WriteError(ex);
         }
         return null;
      }, cancellationToken);
   }

   [SupportedOSPlatform("windows")]
   private string? GetDisplayName(string securityIdentifier, ContextType contextType)
   {
      try
      {
         using var context = new PrincipalContext(contextType);
         using var userPrincipal = UserPrincipal.FindByIdentity(context, securityIdentifier);
         if (userPrincipal is not null)
         {
            // An account that exists but has no display name gives null, so the loop moves on to
            // the next context.
            return userPrincipal.DisplayName;
         }
      }
      catch (Exception ex)
      {
         ApplicationLog.WriteError(ex);
      }
      return null;
   }

   [SupportedOSPlatform("windows")]
   private WindowsUser? FindByIdentityReference(IdentityReference userIdentityReference)
   {
      try
      {
         // Translating the SID gives the "DOMAIN\name" form, which becomes Username, while the SID
         // string becomes the key.
         var userNameIdentityReference = userIdentityReference.Translate(typeof(NTAccount));
         return new WindowsUser(userIdentityReference.ToString(), userNameIdentityReference.Value, GetDisplayNameAsync);
      }
      catch (IdentityNotMappedException)
      {
         // The user is not found in AD
         return null;
      }
   }
}
