using LiteDB;
using Oblatix.ManicTime.Server.Data.LiteDb;

namespace Oblatix.ManicTime.Server.ProductivityAndCategoryData.Assignments;

/// <summary>
/// A user's assignment to a productivity or category setting.
/// </summary>
public class Assignment : UserRecord
{
   public string Name { get; set; }
}

public class AssignmentReader(LiteDatabase database)
{
   public IAsyncEnumerable<Assignment> ReadAsync(CancellationToken cancellationToken) =>
      database.GetCollection<Assignment>("assignments").FindAll().ToAsyncEnumerable();
}
