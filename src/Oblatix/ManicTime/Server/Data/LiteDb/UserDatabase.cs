/*
 * Stores ServerUser records in the LiteDB collection "users" for IUserDatabase. Every call runs
 * synchronously and returns a completed task, and the cancellation token is not checked.
 */
using LiteDB;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Data.LiteDb;

public class UserDatabase(LiteDatabase database) : IUserDatabase
{
   private readonly ILiteCollection<ServerUser> _users = database.GetCollection<ServerUser>("users");

   /// <summary>
   /// Loads every user, then filters in memory with query.Matches.
   /// </summary>
   public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
      Task.FromResult(_users.FindAll().Where(query.Matches).ToArray());

   public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
   {
      // UserId 0 marks a new record, which is inserted.
      if (user.UserId == 0)
         _users.Insert(user);
      else
         _users.Update(user);
      return Task.FromResult(user);
   }

   public Task DeleteAsync(int userId, CancellationToken cancellationToken) => Task.FromResult(_users.Delete(userId));
}
