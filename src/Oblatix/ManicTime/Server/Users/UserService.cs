/*
 * Keeps stored users in line with Windows and Active Directory accounts, and gives the first user
 * full setup. UpdateNamesFromActiveDirectoryAsync fetches directory records for all usernames in
 * one batched call. It then passes each user to FindAndUpdateNamesFromActiveDirectoryAsync, which
 * uses UserNameChanged to decide whether the names must be saved; a changed email is saved inside
 * that helper. RenameDuplicateUsernamesAsync renames users whose usernames differ only by case,
 * and only when each duplicate maps to a distinct Windows account. AddUserIfFirst gives a lone
 * user every role and a default team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Imports;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.ComplianceSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Cache;
using Oblatix.ManicTime.Server.ProductivityAndCategoryData.Assignments;
using Oblatix.ManicTime.Server.Settings.Groups;
using Oblatix.ManicTime.Server.Settings.SystemLevel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
	private readonly IUserDatabase _userDatabase;
	private readonly ServerRoleDatabase _serverRoleDatabase;
	private readonly TeamDatabase _teamDatabase;
	private readonly LeaveService _leaveService;
	private readonly LeaveTypeDatabase _leaveTypeDatabase;
	private readonly IWindowsUserFinder _windowsUserFinder;
	private readonly ITimelineService _timelineService;
	private readonly PasswordHasher _passwordHasher;
	private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ILogger<UserService> _logger;
	private readonly TokenGenerator _tokenGenerator;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly NotificationService _notificationService;
	private readonly TagCombinationListDatabase _tagCombinationListDatabase;
	private readonly AnnualLeaveDatabase _annualLeaveDatabase;
	private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
	public bool CanEditUsers => true;
	private readonly LicenseResolver _licenseReader;
	private readonly ApplicationSettingsManager _applicationSettingsManager;
	private readonly LicenseDataProvider _configuration;
	private readonly AssignmentReader _assignmentReader;
	private readonly GroupFilter _groupFilter;
	private readonly GroupOperationsReader _groupOperationsReader;
	private readonly LicenseCountCacheUpdater _licenseCountCacheUpdater;

	public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase,
		LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder,
		ITimelineService timelineService, PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
		GlobalAppSettings globalAppSettings, ILogger<UserService> logger, TokenGenerator tokenGenerator,
		IUserContextScopeFactory userContextScopeFactory, IMultitenancySettings multitenancySettings, NotificationService notificationService,
		IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase, AnnualLeaveDatabase annualLeaveDatabase,
		AssignmentUpdaterFactory assignmentUpdaterFactory, ApplicationSettingsManager applicationSettingsManager, LicenseDataProvider configuration,
		AssignmentReader assignmentReader, GroupFilter groupFilter, GroupOperationsReader groupOperationsReader,
		LicenseCountCacheUpdater licenseCountCacheUpdater)
	{
		_userDatabase = userDatabase;
		_serverRoleDatabase = serverRoleDatabase;
		_teamDatabase = teamDatabase;
		_leaveService = leaveService;
		_leaveTypeDatabase = leaveTypeDatabase;
		_windowsUserFinder = windowsUserFinder;
		_timelineService = timelineService;
		_passwordHasher = passwordHasher;
		_screenshotsDiagnosticsService = screenshotsDiagnosticsService;
		_globalAppSettings = globalAppSettings;
		_logger = logger;
		_tokenGenerator = tokenGenerator;
		_userContextScopeFactory = userContextScopeFactory;
		_multitenancySettings = multitenancySettings;
		_notificationService = notificationService;
		_tagCombinationListDatabase = tagCombinationListDatabase;
		_annualLeaveDatabase = annualLeaveDatabase;
		_assignmentUpdaterFactory = assignmentUpdaterFactory;
		// GetRequiredService throws if LicenseResolver is not registered, so the container must
		// provide it before UserService is constructed.
		_licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
		_applicationSettingsManager = applicationSettingsManager;
		_configuration = configuration;
		_assignmentReader = assignmentReader;
		_groupFilter = groupFilter;
		_groupOperationsReader = groupOperationsReader;
		_licenseCountCacheUpdater = licenseCountCacheUpdater;
	}

	/// <summary>
	/// The users sequence is enumerated twice, once to build the name set and once in the loop, so
	/// a lazy sequence is evaluated twice.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		// The default comparer here is case-sensitive, so "DOM\ann" and "DOM\Ann" are both sent to
		// the lookup.
		var usernames = users.Select(x => x.Username).ToHashSet();
		var activeDirectoryUsers = await _windowsUserFinder.GetFilteredUsersByUsernamesBatched(usernames, cancellationToken);
		foreach (var user in users)
		{
			// True means a name field changed and the user still needs saving. A change to the
			// email alone is saved inside the helper and returns false.
			if (await FindAndUpdateNamesFromActiveDirectoryAsync(user, activeDirectoryUsers, cancellationToken))
			{
				await _userDatabase.UpdateAsync(user, cancellationToken);
			}
		}
	}

	/// <summary>
	/// Usernames that clash only by letter case are renamed to the matching local Windows account's
	/// SamAccountName.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
	{
		var userList = await _userDatabase.GetAll(cancellationToken);
		// Groups use case-insensitive keys and keep only groups of two or more. For example,
		// "SRV\ann" and "CORP\Ann" form one group.
		var duplicateGroups = userList.GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
		                              .Where(x => x.Count() > 1)
		                              .ToArray();

		// Because this is true, the check for an existing user with the target name is
		// short-circuited, and renaming goes ahead regardless.
		var forceRename = true;
		var serverName = Environment.MachineName;
		foreach (var group in duplicateGroups)
		{
			var winUsers = await _windowsUserFinder.GetAllWindowsUsers(group.Key, cancellationToken);
			var distinctWinUsers = winUsers.DistinctBy(x => x.SamAccountName, StringComparer.OrdinalIgnoreCase).ToArray();
			// Example: two stored users but only one distinct SamAccountName found means the whole
			// group is left unchanged.
			if (distinctWinUsers.Length != group.Count())
			{
				continue; // Only if there is a domain user for every duplicate user, change these users' usernames
			}

			foreach (var user in group)
			{
				var username = user.Username;
				// A local match needs the "MachineName\" prefix and the account name as suffix. On
				// server SRV, "SRV\ann" matches account ann.
				var matchingWinServerUser = distinctWinUsers.FirstOrDefault(x => username.StartsWith($@"{serverName}\", StringComparison.OrdinalIgnoreCase)
				                                                                 && username.EndsWith(x.SamAccountName,
					                                                                 StringComparison.OrdinalIgnoreCase));
				// A domain match needs "\SamAccountName" as the suffix, whatever the prefix, so
				// "SRV\ann" satisfies this test too.
				var matchingWinDomainUser = distinctWinUsers.FirstOrDefault(x => username.EndsWith($@"\{x.SamAccountName}", StringComparison.OrdinalIgnoreCase));
				if (matchingWinServerUser is null && matchingWinDomainUser is null)
				{
					continue;
				}

				if (!forceRename && await _userDatabase.GetByUsername(matchingWinServerUser?.SamAccountName ?? "", cancellationToken) is not null)
				{
					continue;
				}

				// The new name is the bare SamAccountName of the local match. A user matched only
				// as a domain user keeps its name.
				user.Username = matchingWinServerUser?.SamAccountName ?? username;
				// Each renamed user is saved on its own, so a failure partway leaves earlier
				// renames in place.
				await _userDatabase.UpdateAsync(user, cancellationToken);
			}
		}
	}

	/// <summary>
	/// A count of one means userId is the only stored user. That user gets SysAdmin, PowerUser,
	/// User and Reporter, plus a new "Users" team containing it.
	/// </summary>
	private async Task AddUserIfFirst(int userId, CancellationToken cancellationToken)
	{
		// Do not use GetUserCountAsync, as it filters by login disabled (license overlimit).
		if (await _userDatabase.GetUserCountIgnoringLoginDisabledAsync(cancellationToken) == 1)
		{
			await _serverRoleDatabase.AddRoles(userId, Roles.SysAdmin, Roles.PowerUser, Roles.User, Roles.Reporter);
			var team = await _teamDatabase.CreateAsync(new TeamData { DisplayName = "Users", Description = "Manic Time users" }, cancellationToken);
			await _teamDatabase.AddUserAsync(team.TeamId, userId, cancellationToken);
		}
	}

	[SupportedOSPlatform("windows")]
	private async Task<bool> FindAndUpdateNamesFromActiveDirectoryAsync(ServerUser user, WindowsUser?[] adUsers, CancellationToken cancellationToken)
	{
		// A directory entry matches either as the "\Sam" suffix of a qualified username or as an
		// exact, case-insensitive bare username.
		var adUser = adUsers.FirstOrDefault(x => user.Username.EndsWith($@"\{x?.SamAccountName}", StringComparison.OrdinalIgnoreCase)
		                                         || user.Username.Equals(x?.SamAccountName, StringComparison.OrdinalIgnoreCase));
		// With no match, the method continues only for a tenant user when multitenancy is on and
		// an AD domain is set. The names are then compared against null: GivenName "Ana" gives a
		// change, and GivenName, Name and Surname are all set to null.
		if (adUser is null && !(_multitenancySettings.Enabled && user.Tenant is not null && !string.IsNullOrEmpty(_windowsUserFinder.AdDomain)))
		{
			return false;
		}

		var result = false;
		_logger.LogInformation($"Updating names of user '{user.Username}'");
		// A change in any one field overwrites all three. includeEmpty: false only affects
		// detection, so if GivenName changed while DisplayName is empty, Name becomes empty or
		// null.
		if (UserNameChanged(adUser?.GivenName, user.GivenName)
		    || UserNameChanged(adUser?.Surname, user.Surname)
		    || UserNameChanged(adUser?.DisplayName, user.Name, includeEmpty: false))
		{
			user.GivenName = adUser?.GivenName;
			user.Name = adUser?.DisplayName;
			user.Surname = adUser?.Surname;
			result = true;
		}

		// With no directory email, or no match at all, the stored email is kept.
		if (adUser?.EmailAddress is null)
		{
			return result;
		}

		var nextEmail = adUser.EmailAddress;
		var previousEmail = user.Email?.Email;
		if (!string.Equals(previousEmail, nextEmail, StringComparison.OrdinalIgnoreCase))
		{
			// Failures are logged and swallowed, so the name result is still returned. If the
			// email constructor throws, Email is unchanged; if the save throws, the new Email
			// stays on the object.
			try
			{
				user.Email = new(nextEmail);
				await _userDatabase.UpdateAsync(user, cancellationToken);
			}
			catch (Exception exc)
			{
				_logger.LogError($"Could not update email for user {user.Name}, {exc}");
			}
		}

		return result;
	}

	/// <summary>
	/// Reports a difference between two nullable strings. With includeEmpty false, an empty or null
	/// new value never counts as a change.
	/// </summary>
	[SupportedOSPlatform("windows")]
	private static bool UserNameChanged(string? newProperty, string? previousProperty, bool includeEmpty = true)
	{
		if (!includeEmpty && string.IsNullOrEmpty(newProperty)) return false;
		// ReferenceEquals covers null against null, and static Equals compares string values
		// safely with nulls. So (null, null) gives false, (null, "Ana") gives true and ("Ana",
		// "Ana") gives false.
		return !ReferenceEquals(newProperty, previousProperty) && !Equals(newProperty, previousProperty);
	}
}
