/*
 * Keeps Notification records in the LiteDB collection "notifications". UserCreatedAsync adds one
 * of type "UserCreated", stamped with the current UTC time, and DeleteAllForUser removes all of a
 * user's records.
 */
using LiteDB;
using Oblatix.ManicTime.Server.Data.LiteDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Events about a user, kept for the admin to read.
/// </summary>
public class Notification : UserRecord
{
   public string Type { get; set; }
   /// <summary>
   /// Written as DateTime.UtcNow, not local time.
   /// </summary>
   public DateTime TimeUtc { get; set; }
}

public class NotificationService(LiteDatabase database)
{
   private readonly ILiteCollection<Notification> _notifications = database.GetCollection<Notification>("notifications");

   /// <summary>
   /// Tenant comes from the UserRecord default, the tenant of the user context current when the
   /// record is built.
   /// </summary>
   public Task UserCreatedAsync(ServerUser user, CancellationToken cancellationToken) =>
      Task.FromResult(_notifications.Insert(new Notification { UserId = user.UserId, Type = "UserCreated", TimeUtc = DateTime.UtcNow }));

   public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
      Task.FromResult(_notifications.DeleteMany(n => n.UserId == userId));
}
