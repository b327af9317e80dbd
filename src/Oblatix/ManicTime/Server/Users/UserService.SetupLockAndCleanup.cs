/*
 * Works on the user store for setup detection, bulk user resolution, locking and deleted-user
 * cleanup. The methods share only the user database. Locking touches only an existing user: it
 * stores a hash of the supplied lock secret and saves the user. Cleanup must read
 * marked-as-deleted users explicitly, because the default query leaves them out.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;

using Oblatix.ManicTime.Server.Users.Queries;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Licensing;
using Oblatix.ManicTime.Shared.Mails;
using Oblatix.ManicTime.Shared.Models.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Registry;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Utilities;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService: IUserService
{
    public async Task<bool> IsInInitialSetupStageAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken)
            .ConfigureAwait(false);
        // Only a server with no active user is in setup, whatever the licence allows; archived users
        // are excluded from the count.
        return users.Length == 0;
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(
        IEnumerable<IUserSource> userSources, 
        CancellationToken cancellationToken)
    {
        using var scope = Profiler.Task("UserService.GetOrCreateUsersAsync");

        var users = new List<ServerUser>();
        // Sources are awaited one at a time, so the returned array keeps their order; an empty
        // input gives an empty array.
        foreach (var user in userSources)
        {
            var result = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
            users.Add(result.ServerUser);
        }
        return users.ToArray();
    }

    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var scope = Profiler.Task("UserService.LockUserAsync");

        // A source that is not a ManicTimeUser fails this cast with InvalidCastException.
        var lockUser = (ManicTimeUser)user;
        // A null or empty secret is rejected before any database read.
        if (string.IsNullOrEmpty(lockUser.LockSecret))
            throw new ArgumentException("LockUser arguments are missing.");
        
        var serverUsers = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(lockUser.UserType, lockUser.UserKey),
                cancellationToken)
            .ConfigureAwait(false);

        // No match returns null and creates nothing; more than one match makes SingleOrDefault
        // throw.
        var existingServerUser = serverUsers.SingleOrDefault();
        if (existingServerUser == null)
            return null;

        // Only the hash of the secret is kept on the saved user.
        var updatedUser = existingServerUser.Lock(LockSecretHasher.Hash(lockUser.LockSecret));

        await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        return updatedUser;
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        using var scope = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
        
        // Without IncludeMarkedAsDeleted the deleted users would not be loaded, and the filter
        // below would find nothing.
        var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true },
                cancellationToken)
            .ConfigureAwait(false);

        foreach (var user in users.Where(a => a.Deleted))
            await RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
    }    
}
