/*
 * Finds a server user by the source's user type and key, creating and saving one when none exists.
 * It also reads users and works out each user's allowed operations. GetOrCreateUserAsync holds a
 * per-user lock around lookup, creation and username update. Both it and CheckPermissionAsync
 * consult IsUserCountBelowLicenseLimitAsync: it decides whether a new user is stored archived and
 * feeds the permission builder. GetAsync does the same lookup without locking or writing.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService
    : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
        IUserSource userSource, 
        CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task(nameof(UserService)+"."+nameof(GetOrCreateUserAsync));
        // The lock is keyed on the formatted type and key, so concurrent calls for the same user
        // run one at a time and cannot both find no row and both insert one.
        using var _ = await _getOrCreateUserLock
            .LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault yields null when nothing matches and throws if more than one row shares
        // the type and key.
        var result = Enumerable.SingleOrDefault(
            await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey),
                cancellationToken).ConfigureAwait(false));
        if (result == null)
        {
            // A ManicTimeUser source is never created here; a missing row is an error for it.
            if (userSource is ManicTimeUser)
            {
                throw new UserNotFoundException();
            }

            using var __ = Profiler.Task("CreateUser");
            // Details are fetched with a 10-second timeout, and a null name becomes an empty
            // string.
            var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
            result = ServerUser.CreateNew(
                userSource.UserType,
                userSource.UserKey,
                userSource.Username ?? "",
                userDetails.Name ?? "",
                null, null,
                null,
                null,
                0, null);
            
            // Once the license user limit is reached, the new user is still saved, but in archived
            // form.
            var usersCanBeCreated = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            if (!usersCanBeCreated)
            {
                result = result.Archive();
            }
            result = await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
            
            // The flag is false on this create path and true below when the user already existed.
            return new GetOrCreateUserResult(result, false);
        }

        // Null source usernames count as empty, so only an actual change triggers a save; name and
        // key are kept.
        if (result.Username != (userSource.Username ?? ""))
        {
            result = await _userDatabase.SaveAsync(
                    result.Update(userSource.Username ?? "", result.Name, result.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(result, true);
    }

    public async Task<ServerUser> GetAsync(
        IUserSource userSource,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService)+"."+nameof(GetAsync));
        return Enumerable.SingleOrDefault(
            await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey),
                cancellationToken).ConfigureAwait(false));
    }
    
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> CheckPermissionAsync(int currentUserId, IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot(null, false).AuthenticationType();
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(
                authenticationType,
                currentUserId,
                await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false)));
        // ToDictionary throws if two users share a UserId.
        var result = users.ToDictionary(
            a => a.UserId,
            usersOperationBuilder.For);

        return result;
    }
}
