/*
 * Checks which operations a caller may perform on other users, and which users a signed-in user
 * can see. The operation checks cover the caller acting on herself, targets with and without
 * stored assignments or groups, archived targets, the authentication type and the licence type.
 * The visibility checks cover roles, team membership and multitenancy. Users.SignIn sets the
 * current user for a block, and settings changed inside a block stay in force after it.
 */
using LiteDB;
using Oblatix.ManicTime.Server.LicenseService;
using Oblatix.ManicTime.Server.ProductivityAndCategoryData.Assignments;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings.Groups;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using static Oblatix.ManicTime.Server.Users.ServerUserOperation;

namespace Server.Tests;

public class UserOperationsTests
{
    [Fact]
    public async Task StoredDataGivesOperationsForManyUsers()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        var ann = await Users.CreateAsync(server, "ann@example.com");
        // carl and dan come from external accounts rather than from email addresses.
        var carl = (await service.GetOrCreateUserAsync(new ExternalUser("k1", "carl"), default)).ServerUser;
        var dan = (await service.GetOrCreateUserAsync(new ExternalUser("k2", "dan"), default)).ServerUser;
        // carl has a stored assignment and dan does not; only carl gets EditAssignments below.
        server.Resolve<LiteDatabase>().GetCollection<Assignment>("assignments").Insert(new Assignment { UserId = carl.UserId });
        await Users.SetGlobalAsync(server, "UserGroups", new[] { new UserGroup("a", [ann.UserId]), new UserGroup("d", [dan.UserId], Hidden: true) });

        // One call works out the operations for all three targets, keyed by user id, with ann as
        // the caller.
        var operations = await service.GetAllowedOperationsAsync([ann, carl, dan], ann.UserId);

        // On herself ann may edit groups, teams and annual leave, but may not delete.
        Assert.Equal([EditGroups, EditTeams, EditAnnualLeaves], operations[ann.UserId].Order());
        Assert.Equal([Delete, EditAssignments], operations[carl.UserId].Order());
        Assert.Equal([Delete], operations[dan.UserId]);
        // The single-user overload gives the same result as the batch.
        Assert.Equal(operations[carl.UserId], await ((IUserService)service).GetAllowedOperationsAsync(carl, ann.UserId));
    }

    [Fact]
    public async Task SingleCheckKnowsOnlyActiveUsers()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        var ann = await Users.CreateAsync(server, "ann@example.com");
        var bob = await Users.CreateAsync(server, "bob@example.com");
        // cy is archived and saved back to the database.
        var archived = await server.Resolve<IUserDatabase>().SaveAsync((await Users.CreateAsync(server, "cy@example.com")).Archive(), default);

        Assert.True(await service.CheckAllowedOperationsAsync(bob, ann.UserId, Delete));
        Assert.True(await service.CheckAllowedOperationsAsync(ann, ann.UserId, EditTeams));
        Assert.False(await service.CheckAllowedOperationsAsync(ann, ann.UserId, Delete));
        // An archived target gives false even for Delete.
        Assert.False(await service.CheckAllowedOperationsAsync(archived, ann.UserId, Delete));
    }

    [Fact]
    public async Task AuthenticationTypeAndSeatLimitDecide()
    {
        await using var server = TestServer.Start();
        var service = server.Resolve<UserService>();
        var ann = await Users.CreateAsync(server, "ann@example.com");
        var archived = await server.Resolve<IUserDatabase>().SaveAsync((await Users.CreateAsync(server, "bob@example.com")).Archive(), default);

        // On an archived user the caller may change the email, delete or activate.
        Assert.Equal([ChangeEmail, Delete, Activate], (await service.CheckPermissionAsync(ann.UserId, [archived], default))[archived.UserId]);
        Assert.True(await service.IsUserAllowedToPerformUserOperationAsync(ann, ann.UserId, ChangeEmail));
        Assert.False(await service.IsUserAllowedToPerformUserOperationAsync(ann, ann.UserId, Delete));

        // Under Windows authentication with a trial licence, ChangeEmail and Activate are both
        // refused and only Delete remains for the archived user.
        await Users.SetGlobalAsync(server, "AuthenticationType", UserTypes.Windows);
        await Users.SetGlobalAsync(server, "LicenseType", LicenseType.TrialUser);
        Assert.False(await service.IsUserAllowedToPerformUserOperationAsync(ann, ann.UserId, ChangeEmail));
        Assert.False(await service.IsUserAllowedToPerformUserOperationAsync(archived, ann.UserId, Activate));
        Assert.Equal([Delete], (await service.CheckPermissionAsync(ann.UserId, [archived], default))[archived.UserId]);
    }

    [Fact]
    public async Task VisibleUsersFollowRightsTeamsAndTenancy()
    {
        await using var server = TestServer.Start();
        var ann = await Users.CreateAsync(server, "ann@example.com");
        var bob = await Users.CreateAsync(server, "bob@example.com");
        var cy = await Users.CreateAsync(server, "cy@example.com");
        // bob joins team 1, while ann and cy join no team.
        await server.Resolve<TeamDatabase>().AddUserAsync(1, bob.UserId, default);
        var checker = server.Resolve<VisibleUsersChecker>();
        int[] Ids(ServerUser[] users) => users.Select(u => u.UserId).Order().ToArray();

        // A power user sees every user when asking for all, but an empty id list gives nobody.
        using (Users.SignIn(server, cy, Roles.PowerUser))
        {
            Assert.Empty(await checker.GetUsersVisibleToCurrentUserAsync([]));
            Assert.Equal([ann.UserId, bob.UserId, cy.UserId], Ids(await checker.GetAllUsersVisibleToCurrentUserAsync()));
        }
        using (Users.SignIn(server, bob, Roles.User))
        {
            // bob, a plain user in team 1, sees ann and himself; asking for bob and cy returns
            // only bob.
            Assert.Equal([ann.UserId, bob.UserId], Ids(await checker.GetAllUsersVisibleToCurrentUserAsync()));
            Assert.Equal([bob.UserId], Ids(await checker.GetUsersVisibleToCurrentUserAsync([bob.UserId, cy.UserId])));
        }
        using (Users.SignIn(server, cy, Roles.User))
        {
            // cy, a plain user in no team, sees only herself.
            Assert.Equal([cy.UserId], Ids(await checker.GetAllUsersVisibleToCurrentUserAsync()));
            // Multitenancy is switched on here and stays on for the next block.
            await Users.SetGlobalAsync(server, "MultitenancyEnabled", true);
        }
        using (Users.SignIn(server, ann, Roles.SysAdmin))
        {
            // With multitenancy on, even a system admin sees only herself and cannot see bob.
            Assert.Equal([ann.UserId], Ids(await checker.GetAllUsersVisibleToCurrentUserAsync()));
            Assert.Empty(await checker.GetUsersVisibleToCurrentUserAsync([bob.UserId]));
        }
    }
}
