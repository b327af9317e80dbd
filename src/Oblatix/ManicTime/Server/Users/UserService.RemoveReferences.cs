/*
 * Deletes everything tied to one server user and then the user record itself. Timelines, server
 * roles, leaves, notifications and the user's annual leaves are removed inside a context scope
 * built for that user. With multitenancy on, that scope also clears the tenant's leave types, tag
 * combination lists and all assignments. Team membership, custom work time, screenshots and
 * user-scoped settings are cleaned up afterwards, outside the scope.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Mailing.SummaryReportMail.SingleUser.Daily;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService: IUserService {
    public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken) {
        using var _ = Profiler.Task("UserService.RemoveAllUserReferences");
        // The context pairs the user with no authorization token and the user's own settings
        // scope, and it is active only for the calls inside the following using block.
        var userContext = new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId));
        using(_userContextScopeFactory.Create(userContext)) {
            await DeleteTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // All annual leaves are loaded and filtered in memory by user id. Each delete gets
            // CancellationToken.None, so the caller's token does not stop the loop partway.
            var annualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var filtered     = annualLeaves.Where(i => i.UserId == user.UserId).ToArray();
            foreach(var annualLeave in filtered) {
                await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
            }

            // These deletes take no user id and clear the data for the whole tenant, not just for
            // this user.
            if(_multitenancySettings.Enabled) {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                using(updater) {
                    updater.DeleteAll();
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Only teams that list the user as a member are saved again, with that member removed.
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach(var team in teams) {
            if(team.Members.Any(i => i.UserId == user.UserId)) {
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
            }
        }

        await RemoveUserFromWorkTimeCustomWorkTimeAsync(user.UserId, cancellationToken).ConfigureAwait(false);

        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync($"{user.UserId}", cancellationToken).ConfigureAwait(false);

        // The updater covers the "User" scope keyed by the user id. Its root keys are deleted and
        // the user's email report entries are collected, but nothing is stored until CommitAsync.
        var globalSettingsUpdater = await _globalAppSettings.GetUpdaterAsync(new SettingsScope[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken).ConfigureAwait(false);
        using(globalSettingsUpdater) {
            var allKeys = globalSettingsUpdater.GetAllRootKeys();
            foreach(var key in allKeys) {
                globalSettingsUpdater.Delete(key);
            }

            globalSettingsUpdater.CollectUserEmailReportGarbage(user.UserId, _logger);
            await globalSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Without multitenancy, only assignments whose UserId matches are removed.
        if(!_multitenancySettings.Enabled) {
            var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            using(updater) {
                updater.DeleteRange(i => i.UserId == user.UserId);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // The user record goes last, after every reference to it has been removed.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
