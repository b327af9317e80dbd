/*
 * Exercises UserService end to end, each test on its own freshly started TestServer that is
 * disposed asynchronously, so no state carries between tests. Users come from the Users helpers,
 * which create them locked with the lock secret "lock" and can then unlock them. The tests check
 * what each call returns. They also check its side effects in the role, team, timeline,
 * user-database, settings, assignment and leave-type stores.
 */
using LiteDB;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LicenseService;
using Oblatix.ManicTime.Server.ProductivityAndCategoryData.Assignments;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserServiceTests
{
    [Fact]
    public async Task CreatedUserIsLockedAndOnlyTheFirstIsAdmin()
    {
        await using var server = TestServer.Start();
        var first = await Users.CreateAsync(server, "ann@example.com");
        var second = await Users.CreateAsync(server, "bob@example.com");

        // The stored lock secret is the SHA-256 string of the "lock" passed by Users.CreateAsync,
        // not the raw text. Unlock requests therefore prove this hashed value.
        Assert.Equal(("ann@example.com", "lock".ToSha256String(), false), (first.UserKey, first.LockSecret, first.Archived));
        var roles = server.Resolve<ServerRoleDatabase>();
        // Assert.Equal compares sequences in order, so GetRoles must return these four roles in
        // exactly this order.
        Assert.Equal([Roles.SysAdmin, Roles.PowerUser, Roles.User, Roles.Reporter], roles.GetRoles(first.UserId));
        Assert.Empty(roles.GetRoles(second.UserId));
        // Exactly one team exists after two creations, and the second user is not in it.
        var team = Assert.Single(await server.Resolve<TeamDatabase>().GetAllAsync(default));
        Assert.Equal([first.UserId], team.Members.Select(m => m.UserId));
        // Two timelines for two users: the non-admin second user gets one as well.
        Assert.Equal(2, (await server.Resolve<ITimelineService>().GetTimelinesAsync(default)).Length);
    }

    [Theory]
    [InlineData("ann@example.com", null)]
    [InlineData("not an address", "lock")]
    public async Task CreateRefusesMissingLockSecretOrNonEmailUsername(string username, string? lockSecret)
    {
        await using var server = TestServer.Start();
        // Each row must be refused: a valid address with a null lock secret, and a lock secret
        // with a username that is not an email address.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            server.Resolve<UserService>().CreateUserAsync(new ManicTimeUser(username, lockSecret: lockSecret), default));
        // Nothing is stored when creation is refused.
        Assert.Empty(await server.Resolve<IUserDatabase>().GetAllUsersAsync(default));
    }

    [Fact]
    public async Task UnlockSetsPasswordOnlyWithTheRightSecretAndLockLocksAgain()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        await Users.CreateAsync(server, "ann@example.com");

        // A wrong proof returns null rather than throwing.
        Assert.Null(await service.UnlockUserAsync(Users.Unlocking("ann@example.com", "wrong"), default));
        // The right proof clears LockSecret and stores a hashed Users.Password. The request
        // carried Encode("token"), yet the stored token reads back as "token".
        var unlocked = await service.UnlockUserAsync(Users.Unlocking("ann@example.com", "lock".ToSha256String()), default);
        Assert.Null(unlocked!.LockSecret);
        Assert.True(server.Resolve<PasswordHasher>().VerifyPassword(unlocked.Password, Users.Password));
        Assert.Equal("token", unlocked.AuthorizationToken);

        // Locking again takes a raw secret and stores LockSecretHasher.Hash of it. That stored
        // value then serves as the unlock proof, just as the hashed "lock" did.
        var locked = await service.LockUserAsync(new ManicTimeUser("ann@example.com", lockSecret: "again"), default);
        Assert.Equal(LockSecretHasher.Hash("again"), locked!.LockSecret);
        Assert.NotNull(await service.UnlockUserAsync(Users.Unlocking("ann@example.com", locked.LockSecret), default));
    }

    [Fact]
    public async Task ForgottenPasswordIsResetOnlyWithTheResetSecret()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        await Users.CreateAsync(server, "locked@example.com");
        await Users.CreateUnlockedAsync(server, "ann@example.com");
        // Builds a forget request carrying reset secret "reset" dated now.
        var forget = (string email) => new ManicTimeUser(email, passwordResetSecret: "reset") { PasswordResetDate = DateTime.Now };

        // A still-locked user cannot start a password reset; the unlocked one can.
        Assert.Null(await service.ForgetPasswordAsync(forget("locked@example.com"), default));
        Assert.NotNull(await service.ForgetPasswordAsync(forget("ann@example.com"), default));

        // Same positional shape as Users.Unlocking, with password, token "t", cookie "c", no
        // lock-secret proof and the reset secret seventh.
        var reset = (string secret, string password) => new ManicTimeUser("ann@example.com", null, password, "t", "c", null, secret);
        Assert.Null(await service.ResetPasswordAsync(reset("wrong", "New1"), default));
        var user = await service.ResetPasswordAsync(reset("reset", "New1"), default);
        Assert.True(server.Resolve<PasswordHasher>().VerifyPassword(user.Password, "New1"));
        // After a successful reset the reset secret is cleared.
        Assert.Null(user.PasswordResetSecret);

        // The hard reset needs no secret. A request without a password throws ArgumentException.
        var hard = await service.ResetPasswordHardAsync(new ManicTimeUser("ann@example.com", null, "New2", "t", "c"), default);
        Assert.True(server.Resolve<PasswordHasher>().VerifyPassword(hard.Password, "New2"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.ResetPasswordHardAsync(new ManicTimeUser("ann@example.com"), default));
    }

    [Fact]
    public async Task EmailMailErrorAndPrimaryTeamChanges()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        var locked = await Users.CreateAsync(server, "ann@example.com");
        var active = await Users.CreateUnlockedAsync(server, "bob@example.com");
        var external = (await service.GetOrCreateUserAsync(new ExternalUser("k1", "carl"), default)).ServerUser;

        // The email change keeps the password hash but issues a new authorization token.
        await service.ChangeUserEmailAsync(active.UserId, "robert@example.com", default);
        var changed = (await service.GetAsync(new ManicTimeUser("robert@example.com"), default))!;
        Assert.Equal(("robert@example.com", active.Password), (changed.Username, changed.Password));
        Assert.NotEqual(active.AuthorizationToken, changed.AuthorizationToken);
        // An OpenID Connect user cannot have its email changed and is reported as not found.
        await Assert.ThrowsAsync<UserNotFoundException>(() => service.ChangeUserEmailAsync(external.UserId, "x@example.com", default));

        // A mail error can be set on the still-locked user only. The unlocked and external users
        // give InvalidOperationException, and the unknown id 999 gives ArgumentException.
        await service.SetMailErrorAsync(locked.UserId, "bounced", default);
        Assert.Equal("bounced", (await service.GetAsync(new ManicTimeUser("ann@example.com"), default))!.MailError);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(changed.UserId, "x", default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(external.UserId, "x", default));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SetMailErrorAsync(999, "x", default));

        // SetPrimaryTeamAsync returns the updated user, or null for an unknown id.
        Assert.Equal(7, (await service.SetPrimaryTeamAsync(locked.UserId, 7, default)).PrimaryTeamId);
        Assert.Null(await service.SetPrimaryTeamAsync(999, 7, default));
    }

    [Fact]
    public async Task GetOrCreateStoresAnExternalUserOnceAndKeepsOrder()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();

        var created = await service.GetOrCreateUserAsync(new ExternalUser("k1", "carl"), default);
        var again = await service.GetOrCreateUserAsync(new ExternalUser("k1", "carl"), default);
        // The first call stores the user with Existed false, and the second finds it with Existed
        // true. The name comes from ExternalUser.GetUserDetailsAsync, hence "carl Display".
        Assert.Equal((false, true, "carl Display"), (created.Existed, again.Existed, created.ServerUser.Name));
        Assert.Equal(created.ServerUser.UserId, again.ServerUser.UserId);
        // A ManicTimeUser that is not already stored is not created here; the call throws
        // UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => service.GetOrCreateUserAsync(new ManicTimeUser("ann@example.com"), default));

        // The batch result keeps input order, and "k1" is reused, so only two users exist
        // afterwards.
        var many = await service.GetOrCreateUsersAsync([new ExternalUser("k2", "dan"), new ExternalUser("k1", "carl")], default);
        Assert.Equal(["dan", "carl"], many.Select(u => u.Username));
        Assert.Equal(2, (await server.Resolve<IUserDatabase>().GetAllUsersAsync(default)).Length);
    }

    [Fact]
    public async Task DeactivateInBothForms()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        var ann = await Users.CreateAsync(server, "ann@example.com");

        // DeactivateUserAsync returns the user flagged Deactivated, or null when no user matches
        // the type and key.
        Assert.True((await service.DeactivateUserAsync(ann, default))!.Deactivated);
        Assert.Null(await service.DeactivateUserAsync(new ServerUser { UserType = "ManicTime", UserKey = "nobody" }, default));

        // DeactivateAsync also removes the timeline, drops the user from GetAllUsersAsync and sets
        // the LicenseUsersCount setting to 0.
        await service.DeactivateAsync(ann, default);
        Assert.Empty(await server.Resolve<ITimelineService>().GetTimelinesAsync(default));
        Assert.Empty(await server.Resolve<IUserDatabase>().GetAllUsersAsync(default));
        Assert.Equal(0, server.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope().Get<int>("LicenseUsersCount"));
    }

    [Fact]
    public async Task DeleteRemovesTheUserAndEverythingItOwns()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        var ann = await Users.CreateAsync(server, "ann@example.com");
        var bob = await Users.CreateAsync(server, "bob@example.com");
        // Assignments are written straight into the LiteDB "assignments" collection, one per user,
        // so the delete must clear that collection by user id.
        var assignments = server.Resolve<LiteDatabase>().GetCollection<Assignment>("assignments");
        assignments.Insert([new Assignment { UserId = ann.UserId }, new Assignment { UserId = bob.UserId }]);
        // A custom work time whose only summary user is ann.
        await Users.SetGlobalAsync(server, "WorkTimeCustomWorkTime", new[] { new CustomWorkTime { CustomWorkTimeSummaryUsers = [new() { UserId = ann.UserId }] } });
        var settings = server.Resolve<GlobalAppSettings>();
        // Gives ann a user-scoped setting so the test can check that her scope is emptied.
        using (var userSettings = await settings.GetUpdaterAsync(SettingsScopes.User(ann.UserId)))
        {
            userSettings.Set("Theme", "dark");
            await userSettings.CommitAsync();
        }

        await service.DeleteAsync(ann.UserId, default);

        // With IncludeMarkedAsDeleted the query still lacks ann, so she is removed outright rather
        // than only marked.
        Assert.Equal([bob.UserId], (await server.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, default)).Select(u => u.UserId));
        Assert.Equal([bob.UserId], (await server.Resolve<ITimelineService>().GetTimelinesAsync(default)).Select(t => t.TimelineUser.Id));
        Assert.Empty(server.Resolve<ServerRoleDatabase>().GetRoles(ann.UserId));
        // The single team survives but is empty, since ann was its only member.
        Assert.Empty(Assert.Single(await server.Resolve<TeamDatabase>().GetAllAsync(default)).Members);
        Assert.Equal([bob.UserId], server.Resolve<LeaveTypeDatabase>().LeaveTypes.FindAll().Select(t => t.UserId));
        Assert.Equal([bob.UserId], assignments.FindAll().Select(a => a.UserId));
        // The custom work time referencing only ann is gone entirely.
        Assert.Empty(settings.GetSnapshotForGlobalScope().GetWorkTimeCustomWorkTime());
        using var annSettings = await settings.GetUpdaterAsync(SettingsScopes.User(ann.UserId));
        // Ann's user settings scope is left with no root keys.
        Assert.Empty(annSettings.GetAllRootKeys());
    }

    [Fact]
    public async Task RemoveAllDeletedCleansUsersMarkedDeleted()
    {
        await using var server = TestServer.Start();
        var ann = await Users.CreateAsync(server, "ann@example.com");
        var users = server.Resolve<IUserDatabase>();
        // Delete() yields a copy marked as deleted, which is saved without any other cleanup.
        await users.SaveAsync(ann.Delete(), default);

        await server.Resolve<UserService>().RemoveAllDeletedUserReferencesAsync(default);

        // The cleanup removes the marked user and its timeline, so it is absent even with
        // IncludeMarkedAsDeleted.
        Assert.Empty(await users.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, default));
        Assert.Empty(await server.Resolve<ITimelineService>().GetTimelinesAsync(default));
    }

    [Fact]
    public async Task ExpiredPasswordResetsAreRemoved()
    {
        await using var server = TestServer.Start();
        var users = server.Resolve<IUserDatabase>();
        async Task<ServerUser> WithReset(string email, double? hoursAgo)
        {
            var user = await Users.CreateUnlockedAsync(server, email);
            // Stores reset secret "s" dated hoursAgo hours in the past, or with no date when
            // hoursAgo is null.
            return await users.SaveAsync(user with { PasswordResetSecret = "s", PasswordResetDate = hoursAgo is { } h ? DateTime.Now.AddHours(-h) : null }, default);
        }
        var old = await WithReset("old@example.com", 25);
        var recent = await WithReset("recent@example.com", 23);
        var undated = await WithReset("undated@example.com", null);

        await server.Resolve<UserService>().RemoveAllExpiredPasswordResetsAsync(default);

        var secrets = (await users.GetAllUsersAsync(default)).ToDictionary(u => u.UserId, u => u.PasswordResetSecret);
        // The entry from 25 hours ago is cleared and the one from 23 hours ago kept, so the expiry
        // lies between the two. An entry with no date is cleared too.
        Assert.Equal([null, "s", null], new[] { old, recent, undated }.Select(u => secrets[u.UserId]));
    }

    [Fact]
    public async Task InitialSetupEndsWithTheFirstActiveUser()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        // The setup stage lasts until a user exists; creating even a locked one ends it.
        Assert.True(await service.IsInInitialSetupStageAsync(default));
        await Users.CreateAsync(server, "ann@example.com");
        Assert.False(await service.IsInInitialSetupStageAsync(default));
    }

    [Fact]
    public async Task SeatLimitArchivesNewUsersOfATrialWithoutSeats()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        // Below the limit on a fresh server, but setting the global license type to TrialUser puts
        // the count at the limit.
        Assert.True(await service.IsUserCountBelowLicenseLimitAsync());

        await Users.SetGlobalAsync(server, "LicenseType", LicenseType.TrialUser);
        Assert.False(await service.IsUserCountBelowLicenseLimitAsync());
        // Once at the limit, users made by CreateUserAsync and by GetOrCreateUserAsync are both
        // stored archived.
        Assert.True((await Users.CreateAsync(server, "ann@example.com")).Archived);
        Assert.True((await service.GetOrCreateUserAsync(new ExternalUser("k1", "carl"), default)).ServerUser.Archived);
    }
}
