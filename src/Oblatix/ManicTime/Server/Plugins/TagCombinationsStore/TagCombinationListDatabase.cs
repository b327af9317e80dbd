using LiteDB;
using Oblatix.ManicTime.Server.Data.LiteDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// A user's list of tag combinations; a new user gets an empty one named "Default".
/// </summary>
public class TagCombinationList : UserRecord
{
   public string Name { get; set; }
   public string[] TagCombinations { get; set; } = [];
}

public class TagCombinationListDatabase(LiteDatabase database)
{
   private readonly ILiteCollection<TagCombinationList> _lists = database.GetCollection<TagCombinationList>("tagCombinationLists");

   public Task AddDefaultListAsync(int userId, CancellationToken cancellationToken) =>
      Task.FromResult(_lists.Insert(new TagCombinationList { UserId = userId, Name = "Default" }));

   public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
      Task.FromResult(_lists.DeleteMany(l => l.Tenant == UserRecord.CurrentTenant));
}
