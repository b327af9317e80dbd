/*
 * Implements user unlocking and single-field user updates. Each method opens a profiling scope for
 * its whole run, builds an updated user from an existing one and saves it through the user
 * database. Unlocking and mail-error updates first look the user up by key or id and check its
 * state. Updates to the display name and username come from a Windows account, and only when
 * Windows authentication is configured.
 */
using Oblatix.ManicTime.Server.Reports;
using Oblatix.ManicTime.Server.Reports.ApplicationsAndWebsitesReports;
using Oblatix.ManicTime.Server.Reports.ApplicationsAndWebsitesReports.Payloads;
using Oblatix.ManicTime.Server.Services.SnapshotService;
using Oblatix.ManicTime.Server.Services.Teams;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Groups;
using Oblatix.ManicTime.Shared.ReportDefinitions;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.MultiUser;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Toggle;
using Oblatix.ManicTime.Shared.Users.Connections;
using Oblatix.ManicTime.Shared.Users.UniqueKeys;
using Oblatix.ManicTime.Shared.Users.UserGroups;
using Oblatix.ManicTime.Shared.WorkGroups.Expectations;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task("UserService.UnlockUserAsync");

        // The explicit cast throws if the source is not a ManicTimeUser.
        var u = (ManicTimeUser?) user;

        if (string.IsNullOrEmpty(u!.LockSecret) ||
            string.IsNullOrEmpty(u.Password) ||
            string.IsNullOrEmpty(u.Token) ||
            string.IsNullOrEmpty(u.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        // This lookup runs with CancellationToken.None, so only the save step below responds to
        // the caller's token.
        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(u.UserType, u.UserKey),
            CancellationToken.None).ConfigureAwait(false);

        // SingleOrDefault throws if more than one user matches the type and key.
        var serverUser = users.SingleOrDefault();

        if (serverUser == null || serverUser.LockSecret == null) return null;

        // The stored lock secret is hashed and compared with the incoming value, so callers send
        // the hashed form. A mismatch returns null rather than throwing.
        if (LockSecretHasher.HashLockSecret(serverUser.LockSecret) != u.LockSecret) return null;

        // The password is hashed, while the token and cookie secret arrive base64-encoded and are
        // decoded to strings before Unlock stores them.
        var hash = _passwordHasher.HashPassword(u.Password);
        var token = LockSecretHasher.GetStringFromBase64(u.Token);
        var cookieSecret = LockSecretHasher.GetStringFromBase64(u.CookieSecret);

        var unlockedUser = serverUser.Unlock(hash, token, cookieSecret);

        return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetMailErrorAsync(int userId, string? mailError,
        CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task("UserService.SetMailErrorAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();

        if (user == null)
            throw new ArgumentException($"User with id {userId} could not be found.");

        // Only ManicTime users that still carry a lock secret may have a mail error recorded. Any
        // other user raises InvalidOperationException.
        if (user.UserType != "ManicTime")
            throw new InvalidOperationException("Invalid user type");

        if (string.IsNullOrEmpty(user.LockSecret))
            throw new InvalidOperationException("Invalid user active status.");

        user = user.SetMailError(mailError);

        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task("UserService.SetPrimaryTeamAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();
        if (user == null)
        {
            // An unknown id yields null, even though the declared return type is non-nullable.
            return null!;
        }

        user = user.SetPrimaryTeamId(primaryTeamId);

        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

        // The Windows account is looked up by security id only under Windows authentication.
        // Otherwise the method returns without saving.
        var windowsUser =
            _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                : null;

        if (windowsUser == null) return;

        // Details are requested with a 30-second timeout. Null details leave the name null.
        var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

        var name = details?.Name;

        // The save is skipped when nothing would change. For example, a null name with a matching
        // username returns here, while a differing name falls through.
        if ((name == null || user.DisplayName == name) && (user.Username == windowsUser.Username)) return;

        // A null name keeps the current display name, and the user key is passed through
        // unchanged.
        await _userDatabase.SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
    }
}
