/*
 * Stores one ServerRoleMember row per user and role in the LiteDB collection "serverRoles".
 * UserContextMiddleware turns GetRoles into the request's AuthorizationToken.
 */
using LiteDB;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Which server roles each user has.
/// </summary>
public class ServerRoleDatabase(LiteDatabase database)
{
   private readonly ILiteCollection<ServerRoleMember> _members = database.GetCollection<ServerRoleMember>("serverRoles");

   public Task AddRoles(int userId, params Roles[] roles)
   {
      // Inserts only roles the user lacks, and Except also drops repeats: existing [User] plus
      // [User, SysAdmin, SysAdmin] inserts one SysAdmin row.
      _members.InsertBulk(roles.Except(GetRoles(userId)).Select(role => new ServerRoleMember { UserId = userId, Role = role }));
      return Task.CompletedTask;
   }

   public Roles[] GetRoles(int userId) => _members.Find(m => m.UserId == userId).Select(m => m.Role).ToArray();

   public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) =>
      Task.FromResult(_members.DeleteMany(m => m.UserId == userId));

   private class ServerRoleMember
   {
      public int Id { get; set; }
      public int UserId { get; set; }
      public Roles Role { get; set; }
   }
}
