/*
 * Soft-deletes users and starts password resets. Deletion loads the user by id, saves the deleted
 * copy and then passes that saved record to RemoveAllUserReferences. The two private helpers
 * remove a user's custom work-time entries from app settings and delete the timelines the user
 * owns. A password reset stores a hash of the reset secret on the matching user unless that user
 * already has a lock secret.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Requests;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DatabaseMigration;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Local;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Tasks;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.MessageQueues;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.Delete");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault yields null when no user matches and throws if more than one does.
        var user = users.SingleOrDefault();

        // A null Deleted value counts as not deleted, so the user is still deleted; an already
        // deleted user is skipped, which makes repeated calls harmless.
        if (user != null && user.Deleted != true)
        {
            // The record returned by SaveAsync, not the local copy, is what reference cleanup
            // receives.
            user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
            await RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RemoveUserFromWorkTimeCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
    {
        var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

        IGlobalAppSettingsUpdater globalAppSettings;
        // OpenIdConnect with multitenancy uses the plain updater; every other combination edits
        // the global scope.
        if (globalAppSettingsSnapshot.AuthenticationType() == "OpenIdConnect" && globalAppSettingsSnapshot.MultitenancyEnabled())
        {
            globalAppSettings = await _globalAppSettings.GetUpdaterAsync();
        }
        else
        {
            globalAppSettings = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
        }

        // The updater is disposed on every path, but the settings are committed only when at least
        // one entry was removed.
        using (globalAppSettings)
        {
            var workTimes = globalAppSettings.GetWorkTimeCustomWorkTime();

            // ToArray materializes the matches before RemoveRange runs, so the list is not changed
            // while it is being filtered.
            var workTimesToRemove = workTimes
                .Where(w => w.CustomWorkTimeSummaryUsers.Any(u => u.UserId == userId)).ToArray();

            if (workTimesToRemove.Any())
            {
                workTimes.RemoveRange(workTimesToRemove);
                globalAppSettings.SetWorkTimeCustomWorkTime(workTimes);
                await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task DeleteTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var allTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

        // Timelines without a TimelineUser give null, which never equals userId, so they are kept.
        var userTimelines = allTimelines.Where(t => t.TimelineUser?.Id == userId);

        foreach (var timeline in userTimelines)
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.ForgetPasswordAsync");
        // Both the reset secret and its date are required, which is what makes the later
        // PasswordResetDate.Value safe.
        if(string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            manicTimeUser.PasswordResetDate == null)
        {
            throw new ArgumentException("ForgetPassword arguments are missing.");
        }

        var existingUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        
        var existingUser = existingUsers.SingleOrDefault();
        if(existingUser == null)
        {
            return null;
        }

        // A user who already has a lock secret gets null and keeps the existing secret.
        if(!string.IsNullOrEmpty(existingUser.LockSecret))
        {  
            return null;
        }

        // Only the hash of the reset secret is stored.
        var changedUser = existingUser.ForgetPassword(LockSecretHasher.Hash(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
        return await _userDatabase.SaveAsync(changedUser, cancellationToken).ConfigureAwait(false);
    }
}
