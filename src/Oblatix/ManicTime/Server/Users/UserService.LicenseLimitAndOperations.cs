/*
 * Handles license limits, deactivation and per-user permissions for the user service. Deactivation
 * removes a user's references and then refreshes the cached licensed-user count. The limit check
 * works out a maximum from the license type, either a trial allowance or the stored license, and
 * compares it with the number of non-administrator users in the user database. Both permission
 * methods read group operations and teams on every call and build a UsersAllowedOperationsBuilder
 * from them. One method returns the allowed operations for a whole batch of users; the other
 * answers whether a single operation is allowed for one user.
 */
using Autofac;
using Autofac.Core;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Cache;
using Oblatix.ManicTime.Server.Data.LiteDb;
using Oblatix.ManicTime.Server.HardwareId;
using Oblatix.ManicTime.Server.Interfaces.Services;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.SummaryReport.Teams;
using Oblatix.ManicTime.Server.LicenseService;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Mailing.SummaryReportMail.SingleUser.Daily;
using Oblatix.ManicTime.Server.PasswordReset.Cleaning;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Settings.SystemLevel;
using Oblatix.ManicTime.Server.SystemInfo;
using Oblatix.ManicTime.Server.UserAuthentication.NameResolver;
using MailKit.Net.Smtp;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using MimeKit;
using System.Collections;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.ProductivityAndCategoryData;
using Oblatix.ManicTime.Shared.Firebase;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Retention;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Interfaces.Mornings;
using Oblatix.ManicTime.Server.Interfaces.Timelines;
using Oblatix.ManicTime.Server.ProductivityAndCategoryData.Assignments;
using Oblatix.ManicTime.Server.Settings.Groups;
using Oblatix.ManicTime.Server.SqlScripts;
using Oblatix.ManicTime.Server.UserAuthentication;
using Oblatix.ManicTime.Server.UserAuthentication.DataContext;
using Oblatix.ManicTime.Server.UserAuthentication.DataContext.UserSettings;
using Oblatix.ManicTime.Server.VacationReminders;
using Oblatix.ManicTime.Shared.Extensions;
using Microsoft.AspNetCore.Http;
using ServerException = Oblatix.ManicTime.Server.ServerException;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// The method only constructs a ManicTimeUser. Every optional value defaults to null and is
        /// passed through in the same order.
        /// </summary>
        public IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null, string cookieSecret = null, string lockSecret = null,  string passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }

        /// <summary>
        /// Deactivation removes everything the user owns, the stored row last, then refreshes the
        /// cached license user count; the same ServerUser instance is returned.
        /// </summary>
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            await RemoveAllUserReferences(serverUser, cancellationToken);
            
            // Runs only after the references are removed, so the recount no longer includes this
            // user. If the removal throws, the count is not refreshed.
            await _licenseCountCacheUpdater.UpdateUsersCountAsync(cancellationToken);

            return serverUser;
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
           

            int? maxUsersCount;

            // With no license type set, no limit applies and any number of users may be added.
            if (!_applicationSettingsManager.LicenseType.HasValue)
            {
                return true;
            }

            if (_applicationSettingsManager.LicenseType == LicenseType.TrialUser)
            {
                // The trial allowance is keyed by the configured hardware key, falling back to the
                // machine's hardware id when no key is configured.
                maxUsersCount = _configuration.AllowedUsers(_applicationSettingsManager.Config.HardwareKey ?? _applicationSettingsManager.HardwareId);
            }
            else
            {
                // ReadSafe may yield null. A missing license and a null UserCount both leave the
                // limit unknown.
                var license = _licenseReader.ReadSafe();
                maxUsersCount = license?.UserCount;
            }
            

            // An unknown limit is treated as unlimited.
            if(maxUsersCount == null)
                return true;

            var activeUsers = await _userDatabase.GetUsersAsync(cancellationToken);

            // Administrators never count toward the limit, and the comparison is strict. With a
            // limit of 5, four non-administrator users give true and five give false, so a user
            // can be added only while the count is below the limit.
            return 
                activeUsers.Count(a => a.UserType != "Administrator") < maxUsersCount;
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
        {
            var groupLoader = GroupOperationLoader.Create(_groupFilter, _groupOperationsReader);

            // Teams, assignments and annual leaves are read once per call and shared by the single
            // builder for every user in the batch.
            var teams = await _teamDatabase.ReadAsync(cancellationToken).ToListAsync(cancellationToken);

            var assignments = await _assignmentReader.ReadAsync(cancellationToken).ToListAsync(cancellationToken);

            var annualLeaves = await _annualLeaveDatabase.ReadAsync(cancellationToken).ToListAsync(cancellationToken);

            var usersOperationBuilder = new UsersAllowedOperationsBuilder(currentUserId, groupLoader, teams, annualLeaves, assignments);

            // ToDictionary throws if two users share a UserId. Otherwise each UserId maps to the
            // operations computed for that user.
            var usersOperation = users.ToDictionary(
                a => a.UserId,
                a => usersOperationBuilder.GetAllowedOperations(a));

            return usersOperation;
        }

        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
        {
            var groupLoader = GroupOperationLoader.Create(_groupFilter, _groupOperationsReader);
            var teams = await _teamDatabase.ReadAsync(cancellationToken).ToListAsync(cancellationToken);

            var allUsers = await _userDatabase.GetUsersAsync(cancellationToken);
            
            // Only group operations and teams feed this single-user check; leaves and assignments
            // are passed as empty collections.
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(currentUserId, groupLoader, teams, new AnnualLeave[] { }, new Assignment[] { });

            // Every stored user is loaded into the builder before the operations are computed.
            usersOperationBuilder.LoadUsers(allUsers);

            var operations = usersOperationBuilder.GetAllowedOperations(user);

            // Returns true only when the requested operation is among those computed for this
            // user.
            return operations.Contains(serverUserOperation);
        }
    }
}
