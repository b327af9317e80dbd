/*
 * Clears stale password-reset secrets from user records. It loads every user, keeps those holding
 * a reset secret that has no recorded date or is more than a day old, and saves each one back with
 * the reset removed.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Queueing;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Diagnostics.Logging;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.PasswordGeneration;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Tags;
using Oblatix.ManicTime.Shared.Services;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.AccessToken;
using Oblatix.ManicTime.Shared.Users.Passwords.Complexity;
using Oblatix.ManicTime.Shared.Users.Serializing;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    #region IRemoveAllExpiredPasswordResetsCommand

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        // The profiling scope is disposed when the method ends, so it times the load and every
        // save.
        using var startProfiling = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null);
        foreach (var user in (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false)).Where(a =>
                {
                    // A user with no reset secret has nothing to clear.
                    if (a.PasswordResetSecret == null)
                        return false;
                    // A secret without a date cannot be aged, so it counts as expired.
                    if (!a.PasswordResetDate.HasValue)
                        return true;
                    // This uses local time and a strict comparison: a reset issued 25 hours ago
                    // gives about 1.04 days and is removed, while one exactly 24 hours old stays.
                    return DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1d;
                }))
        {
            // Saves run one after another, so a cancellation or failure partway through keeps the
            // saves already made.
            await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        }
    }

    #endregion IRemoveAllExpiredPasswordResetsCommand
}
