/*
 * Keeps timelines in the LiteDB "timelines" collection, each tied to a user by the embedded
 * TimelineUser id and named by a random key. Ensuring a user's timeline inserts one only when none
 * exists for that user. Deleting removes every timeline with the given key.
 */
using LiteDB;

namespace Oblatix.ManicTime.Shared.Timelines;

public class Timeline
{
   /// <summary>
   /// Named Id and of type int, so LiteDB maps it to the document id and numbers it on insert.
   /// </summary>
   public int Id { get; set; }
   public string TimelineKey { get; set; }
   public TimelineUser TimelineUser { get; set; }
}

public class TimelineUser
{
   public int Id { get; set; }
}

public interface ITimelineService
{
   Task EnsureUserTimelineAsync(int userId, CancellationToken cancellationToken);

   Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

   Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}

/// <summary>
/// The stored timelines; every user has one of their own, made when the user is created.
/// </summary>
public class TimelineService(LiteDatabase database) : ITimelineService
{
   private readonly ILiteCollection<Timeline> _timelines = database.GetCollection<Timeline>("timelines");

   public Task EnsureUserTimelineAsync(int userId, CancellationToken cancellationToken)
   {
      // Checks by user id, so calling this again for the same user adds nothing.
      if (!_timelines.Exists(t => t.TimelineUser.Id == userId))
         _timelines.Insert(new Timeline { TimelineKey = Guid.NewGuid().ToString("N"), TimelineUser = new TimelineUser { Id = userId } });
      return Task.CompletedTask;
   }

   public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => Task.FromResult(_timelines.FindAll().ToArray());

   public Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken) =>
      Task.FromResult(_timelines.DeleteMany(t => t.TimelineKey == timelineKey));
}
