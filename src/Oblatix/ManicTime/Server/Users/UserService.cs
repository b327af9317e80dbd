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

	public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase,
		LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder,
		ITimelineService timelineService, PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
		GlobalAppSettings globalAppSettings, ILogger<UserService> logger, TokenGenerator tokenGenerator,
		IUserContextScopeFactory userContextScopeFactory, IMultitenancySettings multitenancySettings, NotificationService notificationService,
		IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase, AnnualLeaveDatabase annualLeaveDatabase,
		AssignmentUpdaterFactory assignmentUpdaterFactory)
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
		_licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
	}

	public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
	{
		await _userDatabase.DeleteAsync(userId, cancellationToken);
	}

	public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
	{
		await _leaveService.RemoveLeaveDataForDeletedUsers(cancellationToken);
		await _assignmentUpdaterFactory.GetOrCreate().RemoveUserRelatedPropertiesForDeletedUsers(cancellationToken);
		await _userDatabase.RemoveReferences(cancellationToken);
	}

	[SupportedOSPlatform("windows")]
	public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		// One batched directory query for all usernames, instead of one query per user.
		var usernames = users.Select(x => x.Username).ToHashSet();
		var activeDirectoryUsers = await _windowsUserFinder.GetFilteredUsersByUsernamesBatched(usernames, cancellationToken);
		foreach (var user in users)
		{
			if (await FindAndUpdateNamesFromActiveDirectoryAsync(user, activeDirectoryUsers, cancellationToken))
			{
				// Saves only when names changed. An e-mail change is saved inside the helper on
				// its own.
				await _userDatabase.UpdateAsync(user, cancellationToken);
			}
		}
	}

	[SupportedOSPlatform("windows")]
	public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
	{
		var userList = await _userDatabase.GetAll(cancellationToken);
		// Usernames are grouped case-insensitively, so "DOM\bob" and "dom\Bob" count as
		// duplicates.
		var duplicateGroups = userList.GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
		                              .Where(x => x.Count() > 1)
		                              .ToArray();

		var forceRename = true;
		var serverName = Environment.MachineName;
		foreach (var group in duplicateGroups)
		{
			var winUsers = await _windowsUserFinder.GetAllWindowsUsers(group.Key, cancellationToken);
			var distinctWinUsers = winUsers.DistinctBy(x => x.SamAccountName, StringComparer.OrdinalIgnoreCase).ToArray();
			// Only groups where the count of distinct directory accounts equals the number of
			// duplicates are renamed; all other groups are left unchanged.
			if (distinctWinUsers.Length != group.Count())
			{
				continue; // Only if there is a domain user for every duplicate user, change these users' usernames
			}

			foreach (var user in group)
			{
				var username = user.Username;
				// A local account matches as "MACHINE\sam"; a domain account matches any
				// "prefix\sam".
				var matchingWinServerUser = distinctWinUsers.FirstOrDefault(x => username.StartsWith($@"{serverName}\", StringComparison.OrdinalIgnoreCase)
				                                                                 && username.EndsWith(x.SamAccountName,
					                                                                 StringComparison.OrdinalIgnoreCase));
				var matchingWinDomainUser = distinctWinUsers.FirstOrDefault(x => username.EndsWith($@"\{x.SamAccountName}", StringComparison.OrdinalIgnoreCase));
				if (matchingWinServerUser is null && matchingWinDomainUser is null)
				{
					continue;
				}

				// While forceRename is true this check is skipped, so a rename may produce a
				// username that already exists.
				if (!forceRename && await _userDatabase.GetByUsername(matchingWinServerUser?.SamAccountName ?? "", cancellationToken) is not null)
				{
					continue;
				}

				// The new name is the bare SamAccountName of the local match. A user matched only
				// as a domain user gets an empty string.
				user.Username = matchingWinServerUser?.SamAccountName ?? "";
				await _userDatabase.UpdateAsync(user, cancellationToken);
			}
		}
	}

	public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
	{
		var result = new List<ServerUser>();
		foreach (var userSource in userSources)
		{
			var serverUser = await GetOrCreateUserAsync(userSource, cancellationToken);
			// A source whose user cannot be found or created is logged and skipped, so the
			// returned array can be shorter than the input and is not aligned with it by position.
			if (serverUser.Result is null)
			{
				_logger.LogWarning($"Unable to get or create corresponding {nameof(Shared.Users.ServerUser)} for {nameof(IUserSource)} {userSource.Username}, {serverUser.UnsuccessfulResult?.Message}");
				continue;
			}

			result.Add(serverUser.Result);
		}

		return result.ToArray();
	}

	public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		// Serializes get-or-create per username, so two concurrent sign-ins for the same name
		// cannot both miss the lookup and both create a user. Different usernames do not block
		// each other.
		using var getOrCreateUserLock = await _getOrCreateUserLock.LockAsync(userSource.Username, cancellationToken);
		var serverUser = await GetAsync(userSource, cancellationToken);
		if (serverUser is not null)
		{
			return new GetOrCreateUserResult(serverUser);
		}

		if (!_globalAppSettings.UserManagementAllowed)
		{
			var canAddUser = CanAddUserForDomainLogin(userSource.Username);
			if (canAddUser.IsFailed) return canAddUser.Error;
			// The license limit is checked only when user management is not allowed, i.e. when
			// users are created from domain logins. Creation is refused only in the
			// OverlimitUntilPenalized state; other overlimit states still allow it.
			if (!CheckIfUserNotOverlimit().ToResult(out var error, out _)) return new(error);
		}

		var createdUser = await CreateUserAsync(userSource, cancellationToken);
		if (createdUser is null)
		{
			return new(new("Unable to create user", ErrorType.ServerCouldNotCreateUser, userSource.Username));
		}

		return new(createdUser);
	}

	/// <summary>
	/// Fails only for OverlimitUntilPenalized; every other overlimit state counts as success here.
	/// </summary>
	private Result CheckIfUserNotOverlimit()
	{
		if (_licenseReader.GetUserOverlimitState() == OverlimitState.OverlimitUntilPenalized)
			return Result.Fail("Number of users exceeds your current license");

		return Result.Success();
	}

	/// <summary>
	/// Try and get existing <see cref="Shared.Users.ServerUser"/> matching the <see cref="IUserSource"/>.
	/// </summary>
	public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		var serverUser = await GetExistingUser(userSource.Username, cancellationToken);
		if (serverUser is null)
		{
			serverUser = await GetByPreviousSid(new(userSource.Username, userSource.Sid), cancellationToken);
		}

		if (serverUser is null)
		{
			return null;
		}

		await using var transaction = await _userDatabase.BeginTransactionAsync(cancellationToken);
		// An existing user found by username or by a previous SID always takes the SID of the
		// current sign-in, so the next lookup by username still resolves to this record.
		serverUser!.Sid = userSource.Sid;

		// Only names the source left null are filled from the stored user, so a sign-in without
		// name data keeps the stored names instead of clearing them. A source value, even an empty
		// one, wins.
		userSource.FullName ??= serverUser.Name;
		userSource.GivenName ??= serverUser.GivenName;
		userSource.Surname ??= serverUser.Surname;

		serverUser = Update(serverUser, userSource);
		await _userDatabase.UpdateAsync(serverUser, transaction, cancellationToken);

		await transaction.CommitAsync(cancellationToken);
		return serverUser;
	}

	private async Task<ServerUser?> GetExistingUser(string? username, CancellationToken cancellationToken)
	{
		return username is null
			? null
			: await _userDatabase.GetByUsername(username, cancellationToken);
	}

	private async Task<ServerUser?> GetByPreviousSid(UsernameAndSid usernameAndSid, CancellationToken cancellationToken)
	{
		var (userName, sid) = usernameAndSid;
		return string.IsNullOrEmpty(sid)
			? null
			: await _userDatabase.GetByPreviousSid(userName, sid, cancellationToken);
	}

	public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
	{
		manicTimeUser.FullName ??= manicTimeUser.Username;

		// Never reuses a taken username. If "bob" and "bob (2)" exist, the new user gets "bob
		// (3)".
		var freeUsername = await GetFreeUsername(manicTimeUser.Username, cancellationToken);
		// The user row is created first, because every following step needs its UserId. None of
		// the setup steps below run in a transaction, so a failure part way leaves the user with
		// only some defaults.
		var user = _userDatabase.Create(Update(freeUsername, manicTimeUser));

		await _timelineService.EnsureUserTimelineAsync(user.UserId, cancellationToken);
		await _leaveTypeDatabase.AddDefaultLeaveTypes(user.UserId, cancellationToken);
		await _annualLeaveDatabase.EnsurePaidLeaveYearAllowanceAsync(user.UserId, cancellationToken);
		await _tagCombinationListDatabase.AddDefaultListAsync(user.UserId, cancellationToken);
		// Runs after the row is created, so the count can include the new user. See AddUserIfFirst
		// for how the result is interpreted.
		await AddUserIfFirst(user.UserId, cancellationToken);
		await _notificationService.UserCreatedAsync(user, cancellationToken);

		return user;
	}

	private async Task<string> GetFreeUsername(string? username, CancellationToken cancellationToken)
	{
		// A null username throws here, before any user row is written.
		_ = username ?? throw new ArgumentNullException(nameof(username), $"Missing username in {nameof(GetFreeUsername)}");
		var nameIndex = 1;
		var nameToTry = username;
		while (await _userDatabase.GetByUsername(nameToTry, cancellationToken) is not null)
		{
			// The suffix starts at 2, because the bare name counts as the first: "bob", then "bob
			// (2)", "bob (3)". Each try is one database lookup.
			nameToTry = $"{username} ({++nameIndex})";
		}

		return nameToTry;
	}

	private async Task AddUserIfFirst(int userId, CancellationToken cancellationToken)
	{
		// Do not use GetUserCountAsync, as it filters by login disabled (license overlimit).
		if (await _userDatabase.GetUserCountIgnoringLoginDisabledAsync(cancellationToken) == 0)
		{
			await _serverRoleDatabase.AddRoles(userId, Roles.SysAdmin, Roles.PowerUser, Roles.User, Roles.Reporter);
			var team = await _teamDatabase.CreateAsync(new TeamData { DisplayName = "Users", Description = "Manic Time users" }, cancellationToken);
			await _teamDatabase.AddUserAsync(team.TeamId, userId, cancellationToken);
		}
	}

	public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		var serverUser = await _userDatabase.GetByUsername(user.Username, cancellationToken);
		if (serverUser is null)
		{
			throw new("User not found");
		}

		serverUser.LockedUntilUtc = null;
		serverUser = Update(serverUser, user);
		await _userDatabase.UpdateAsync(serverUser, cancellationToken);
		await _screenshotsDiagnosticsService.RecordScreenshotRelatedEvent(ScreenshotsDiagnosticsService.DiagnosticsRelatedEvent.UnlockUserLogin, cancellationToken);
		return serverUser;
	}

	public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		var serverUser = await _userDatabase.GetByUsername(user.Username, cancellationToken);
		if (serverUser is null)
		{
			throw new("User not found");
		}

		// A lock is a LockedUntilUtc far in the future rather than a flag. UnlockUserAsync clears
		// it back to null.
		serverUser.LockedUntilUtc = new DateTime(3000, 1, 1);
		serverUser = Update(serverUser, user);
		await _userDatabase.UpdateAsync(serverUser, cancellationToken);
		return serverUser;
	}

	public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
	{
		var serverUser = await _userDatabase.GetByUserIdAsync(userId, cancellationToken);
		if (serverUser is null)
		{
			throw new("User not found");
		}

		serverUser.PrimaryTeamId = primaryTeamId;
		serverUser = await _userDatabase.UpdateAsync(serverUser, cancellationToken);

		// Runs after the update is stored, so the user context is rebuilt from the new primary
		// team.
		await _userContextScopeFactory.HandlePrimaryTeamUpdatedAsync(userId, cancellationToken);

		return serverUser;
	}

	public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
	{
		var user = await _userDatabase.GetByUserIdAsync(manicTimeUser.UserId, cancellationToken);
		if (user is null)
		{
			throw new("User not found");
		}

		// Overwrites the hash with one for a random token that is not returned, so the old
		// password stops working and no password is known for the account.
		var randomString = _tokenGenerator.GenerateRandomToken();
		user.PasswordHash = new(_passwordHasher.HashPassword(randomString));
		await _userDatabase.UpdateAsync(user, cancellationToken);

		return user;
	}

	private ServerUser Update(ServerUser existingData, IUserSource sourceData)
	{
		// When the source is the stored object itself, it is used as is. Otherwise the values are
		// taken through CloneWith.
		existingData = ReferenceEquals(sourceData, existingData) ? existingData : existingData.CloneWith(sourceData);
		// With multitenancy on, a user without a tenant is put into the single tenant name, so no
		// stored user is left without one.
		if (_multitenancySettings.IsMultitenancyEnabled && string.IsNullOrEmpty(existingData.Tenant))
		{
			existingData.Tenant = _multitenancySettings.SingleTenantName;
		}

		return existingData;
	}

	[SupportedOSPlatform("windows")]
	private async Task<bool> FindAndUpdateNamesFromActiveDirectoryAsync(ServerUser user, WindowsUser?[] adUsers, CancellationToken cancellationToken)
	{
		var adUser = adUsers.FirstOrDefault(x => user.Username.EndsWith($@"\{x?.SamAccountName}", StringComparison.OrdinalIgnoreCase)
		                                         || user.Username.Equals(x?.SamAccountName, StringComparison.OrdinalIgnoreCase));
		// With multitenancy on, a tenant set and a directory domain configured, the user is
		// processed even without a directory match. Its names are then compared with null and can
		// be cleared.
		if (adUser is null && !(_multitenancySettings.IsMultitenancyEnabled && user.Tenant is not null && !string.IsNullOrEmpty(_windowsUserFinder.AdDomain)))
		{
			return false;
		}

		var result = false;
		_logger.LogInformation($"Updating names of user '{user.Username}'");
		if (UserNameChanged(adUser?.GivenName, user.GivenName)
		    || UserNameChanged(adUser?.Surname, user.Surname)
		    || UserNameChanged(adUser?.DisplayName, user.Name, includeEmpty: false))
		{
			user.GivenName = adUser?.GivenName;
			user.Name = adUser?.DisplayName;
			user.Surname = adUser?.Surname;
			result = true;
		}

		if (adUser?.EmailAddress is null)
		{
			return result;
		}

		var nextEmail = adUser.EmailAddress;
		var previousEmail = user.Email?.Email;
		// E-mail is compared case-insensitively, so a change of case alone is not written.
		if (!string.Equals(previousEmail, nextEmail, StringComparison.OrdinalIgnoreCase))
		{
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

	[SupportedOSPlatform("windows")]
	private static bool UserNameChanged(string? newProperty, string? previousProperty, bool includeEmpty = true)
	{
		if (!includeEmpty && string.IsNullOrEmpty(newProperty)) return false;
		// Ordinal value comparison; null and empty count as different when includeEmpty is true.
		return !ReferenceEquals(newProperty, previousProperty) && !Equals(newProperty, previousProperty);
	}
}
