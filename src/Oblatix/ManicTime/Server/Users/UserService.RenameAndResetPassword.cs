/*
 * Renames duplicate usernames among active users, and resets a user's password either after
 * checking a stored reset secret or without that check. The rename pass loads all users, groups
 * the active ones by username, keeps one user per group and gives each of the others an "_old"
 * suffix. Both reset methods check the supplied fields, look up the one user with the given type
 * and key, hash the new password, encode the token and cookie secret, and save the updated user.
 * They return null when no user qualifies.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task RenameDuplicateUsernames(CancellationToken cancellationToken = default)
    {
        using IDisposable profiler = Profiler.Task($"{nameof(UserService)}.{nameof(RenameDuplicateUsernames)}");

        ServerUser[] users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        // Grouping ignores case, so "Ann" and "ann" count as duplicates; inactive users are left
        // out and never renamed.
        IEnumerable<KeyValuePair<string, ServerUser[]>> duplicateUsernamesOfActiveUsers = users
            .Where(user => user.IsActive)
            .GroupBy(user => user.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray())
            .Where(pair => pair.Value.Length > 1);

        foreach ((string _, ServerUser[] groupUsers) in duplicateUsernamesOfActiveUsers)
        {
            // The Windows account is looked up only under Windows authentication. If its type and
            // key match a group member, that member keeps the name; otherwise the first user in
            // the group keeps it. SingleOrDefault throws if more than one member matches.
            WindowsUser windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.Find(groupUsers[0].Username)
                : null;

            ServerUser activeUser = windowsUser != null
                ? groupUsers.SingleOrDefault(user => user.UserType == windowsUser.UserType &&
                                                     user.UserKey == windowsUser.UserKey) ?? groupUsers[0]
                : groupUsers[0];

            int iteration = 0;

            foreach (ServerUser activeUserDuplicate in groupUsers.Where(user => user != activeUser))
            {
                // The first renamed user gets "_old", the next "_old1", then "_old2". For example,
                // with three active "bob" users, the two that are not kept become "bob_old" and
                // "bob_old1".
                string username = activeUserDuplicate.Username + "_old" + (iteration == 0 ? "" : iteration.ToString());

                await _userDatabase.SaveAsync(activeUserDuplicate.Update(username, activeUserDuplicate.DisplayName,
                    activeUserDuplicate.UserKey), cancellationToken).ConfigureAwait(false);

                iteration++;

                ApplicationLog.WriteInfo(
                    $"User with id {activeUserDuplicate.UserId}" +
                    $" renamed from {activeUserDuplicate.Username} to {username}.");
            }
        }
    }

    public async Task<ServerUser> ResetPasswordAsync(
        ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
    {
        using IDisposable _ = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordAsync)}");

        // All four fields are required; a null or empty one throws ArgumentException before any
        // database access.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault yields null when no user matches and throws if the query returns more
        // than one.
        ServerUser user = users.SingleOrDefault();

        // The reset happens only when a stored reset secret exists and its decoded form equals the
        // supplied secret. A wrong secret returns null, the same result as an unknown user.
        if (user != null && user.PasswordResetSecret != null &&
            LockSecretHasher.Decode(user.PasswordResetSecret) == manicTimeUser.PasswordResetSecret)
        {
            string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);

            string authorizationToken = LockSecretHasher.Encode(manicTimeUser.Token);
            string cookie = LockSecretHasher.Encode(manicTimeUser.CookieSecret);

            ServerUser serverUser = user.ResetPassword(passwordHash, authorizationToken, cookie);

            return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    public async Task<ServerUser> ResetPasswordHardAsync(
        ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
    {
        using IDisposable _ = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordHardAsync)}");

        // No reset secret is required or compared here, so any user found by type and key gets the
        // new password.
        if (string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        ServerUser user = users.SingleOrDefault();

        if (user != null)
        {
            string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);

            string authorizationToken = LockSecretHasher.Encode(manicTimeUser.Token);
            string cookie = LockSecretHasher.Encode(manicTimeUser.CookieSecret);

            // ResetPasswordHard is used instead of ResetPassword, and the saved user is returned.
            ServerUser serverUser = user.ResetPasswordHard(passwordHash, authorizationToken, cookie);

            return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }
}
