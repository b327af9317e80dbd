using LiteDB;
using Oblatix.ManicTime.Server.Data.LiteDb;
using Oblatix.ManicTime.Server.ProductivityAndCategoryData.Assignments;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public class AssignmentUpdaterFactory(LiteDatabase database)
{
   public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) => Task.FromResult(new AssignmentUpdater(database));
}

/// <summary>
/// Collects deletions of assignments and makes them on commit, in one transaction; disposing
/// without commit drops them.
/// </summary>
public class AssignmentUpdater(LiteDatabase database) : IDisposable
{
   private readonly List<Func<Assignment, bool>> _deletions = [];

   /// <summary>
   /// Every assignment of the current tenant.
   /// </summary>
   public void DeleteAll()
   {
      var tenant = UserRecord.CurrentTenant;
      _deletions.Add(a => a.Tenant == tenant);
   }

   public void DeleteRange(Func<Assignment, bool> predicate) => _deletions.Add(predicate);

   public Task CommitAsync(CancellationToken cancellationToken)
   {
      var assignments = database.GetCollection<Assignment>("assignments");
      database.BeginTrans();
      foreach (var assignment in assignments.FindAll().Where(a => _deletions.Any(d => d(a))).ToArray())
         assignments.Delete(assignment.Id);
      database.Commit();
      _deletions.Clear();
      return Task.CompletedTask;
   }

   public void Dispose() => _deletions.Clear();
}
