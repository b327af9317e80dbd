/*
 * Creates, deactivates and changes the email of users of type "ManicTime", and answers whether one
 * user may perform an operation on another. Creation validates the input, hashes the lock secret,
 * and archives the new user when the license user count is not below its limit. It then saves the
 * user and only afterwards seeds its per-user data, keyed by the stored UserId. Deactivation and
 * email change reload the user from the user database rather than relying on the caller's object.
 * License headroom feeds both creation and the permission check.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Caching;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AppSettings.Bound;
using Oblatix.ManicTime.Shared.AuditLog;
using Oblatix.ManicTime.Shared.Configuration;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.CreateUserAsync");
        // The cast throws InvalidCastException for any other IUserSource implementation, so only
        // ManicTime users can be created here.
        var user = (ManicTimeUser)manicTimeUser;

        if (string.IsNullOrEmpty(user.LockSecret) ||
            string.IsNullOrEmpty(user.Username) ||
            user.ValidateEmail() == false)
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        // Only the SHA-256 string form of the lock secret is passed to ServerUser, never the plain
        // secret.
        var hashedLockSecret = user.LockSecret.ToSha256String();
        var serverUser = ServerUser.CreateNew(
            "ManicTime",
            user.UserKey,
            user.Username,
            user.DisplayName,
            null,
            null,
            null,
            hashedLockSecret,
            1,
            null);

        // When the limit is already reached, the user is still created and saved, but archived
        // instead of rejected.
        var isCountBelowLicense = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        if (isCountBelowLicense == false)
        {
            serverUser = serverUser.Archive();
        }

        // Saving first matters because AddNewUserDataAsync keys every seeded record by the UserId
        // of the saved user.
        serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        return await AddNewUserDataAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The new user's timeline, leave types, paid leave, tag list, first-user roles and notice.
    /// </summary>
    private async Task<ServerUser> AddNewUserDataAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await _timelineService.EnsureUserTimelineAsync(user.UserId, cancellationToken);
        await _leaveTypeDatabase.AddDefaultLeaveTypes(user.UserId, cancellationToken);
        await _annualLeaveDatabase.EnsurePaidLeaveYearAllowanceAsync(user.UserId, cancellationToken);
        await _tagCombinationListDatabase.AddDefaultListAsync(user.UserId, cancellationToken);
        await AddUserIfFirst(user.UserId, cancellationToken);
        await _notificationService.UserCreatedAsync(user, cancellationToken);

        return user;
    }

    public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Matching on type and key finds the stored row even if the passed object is stale.
        // SingleOrDefault throws if more than one row matches and yields null if none does.
        var serverUsers = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
                cancellationToken)
            .ConfigureAwait(false);

        var user = serverUsers.SingleOrDefault();

        if (user == null)
        {
            return null;
        }

        return await _userDatabase.SaveAsync(user.Deactivate(), cancellationToken).ConfigureAwait(false);
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.ChangeUserEmailAsync");

        var serverUsers = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        var serverUser = serverUsers.SingleOrDefault();
        if (serverUser == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // Users of any other type are reported as not found, just as a missing id is, though
        // through a different exception type.
        if (serverUser.UserType != "ManicTime")
        {
            throw new UserNotFoundException();
        }

        // The new email is passed in both the first and third positions of Update, while the
        // current name is kept.
        serverUser = serverUser.Update(email, serverUser.Name, email);
        // Users with a password keep its stored value, and two freshly generated tokens, each
        // hashed, are supplied with it.
        if (serverUser.Password is not null)
        {
            serverUser = serverUser.ResetPasswordHard(
                serverUser.Password,
                _tokenGenerator.Generate().ToSha256String(),
                _tokenGenerator.Generate().ToSha256String()
            );
        }

        // CancellationToken.None keeps this save from being cancelled once the email has been
        // changed in memory.
        await _userDatabase.SaveAsync(serverUser, CancellationToken.None)
            .ConfigureAwait(false);

        _logger.LogInformation("User updated: {Id},{Key},{Name}"
            , serverUser.UserId
            , serverUser.UserKey
            , serverUser.Username);
    }

    public async Task<bool> IsUserAllowedToPerformUserOperationAsync(ServerUser user,
        int currentUserId,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        // The allowed set depends on the authentication type, the acting user's id and whether
        // license headroom remains. The answer is a membership test on that set.
        var isUserCountBelow = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var usersAllowedOperationsProvider =
            new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelow));

        return usersAllowedOperationsProvider.GetAllowedOperations(user).Contains(serverUserOperation);
    }
}
