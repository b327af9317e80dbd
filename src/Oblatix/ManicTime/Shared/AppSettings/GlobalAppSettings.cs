/*
 * Keeps settings as JSON strings in the LiteDB "settings" collection, one document per scope and
 * root key. Snapshots and updaters are both the inner Updater. Reads walk the given scopes in
 * order, then the global scope, and return the first value found; uncommitted changes of the write
 * scope are seen first. Writes wait in a dictionary, with null marking a delete, until CommitAsync
 * applies them all in one transaction.
 */
using LiteDB;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The server's settings: JSON values under a root key and a scope, kept in the server's LiteDB
/// file. A snapshot reads them; an updater collects changes and writes them all on commit.
/// </summary>
public class GlobalAppSettings(LiteDatabase database, IConfiguration configuration)
{
   private readonly LiteDatabase _database = database;
   private readonly ILiteCollection<StoredSetting> _settings = database.GetCollection<StoredSetting>("settings");
   /// <summary>
   /// Lazy, so a missing DataDir throws at the first DataDir() call, not when the settings object
   /// is built.
   /// </summary>
   private readonly Lazy<string> _dataDir = new(() => configuration["DataDir"] ?? throw new InvalidOperationException("DataDir is not set."));

   /// <summary>
   /// Without scopes, the scopes of the current user context; reads fall back to the global scope
   /// unless includeGlobal is false.
   /// </summary>
   public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes = null, bool? includeGlobal = null)
   {
      // The snapshot is an Updater behind the read-only interface, so Set and Commit are out of
      // reach.
      return new Updater(this, scopes ?? SettingsScopes.Current, includeGlobal ?? true);
   }

   /// <summary>
   /// SettingsScopes.Global is an empty array, so reads and writes use only SettingsScope.Global.
   /// </summary>
   public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(SettingsScopes.Global);

   /// <summary>
   /// Changes go to the first of the scopes, or to the global scope when there is none.
   /// </summary>
   public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[]? scopes = null, bool? includeGlobal = null,
      CancellationToken cancellationToken = default)
   {
      return Task.FromResult<IGlobalAppSettingsUpdater>(new Updater(this, scopes ?? SettingsScopes.Current, includeGlobal ?? true));
   }

   public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
   {
      return GetUpdaterAsync(SettingsScopes.Global, null, cancellationToken);
   }

   private class Updater(GlobalAppSettings owner, SettingsScope[] scopes, bool includeGlobal) : IGlobalAppSettingsUpdater
   {
      /// <summary>
      /// With scopes [User/5, Team/2], writes go to User/5 only; an empty array writes to the
      /// global scope.
      /// </summary>
      private readonly SettingsScope _writeScope = scopes.FirstOrDefault() ?? SettingsScope.Global;
      private readonly Dictionary<string, string?> _changes = new();

      public string DataDir() => owner._dataDir.Value;

      public T? Get<T>(string rootKey)
      {
         // Read order for [User/5] with includeGlobal: "User/5/Key", then "Global//Key";
         // DefaultIfEmpty still reads the global scope when the list ends up empty.
         var readScopes = includeGlobal ? scopes.Append(SettingsScope.Global) : scopes;
         foreach (var scope in readScopes.DefaultIfEmpty(SettingsScope.Global))
         {
            // A pending Delete gives null here, so the loop moves on and the next scope's value,
            // such as the global one, is returned.
            var json = scope == _writeScope && _changes.TryGetValue(rootKey, out var changed)
               ? changed
               : owner._settings.FindById(StoredSetting.GetId(scope, rootKey))?.Json;
            if (json != null)
            {
               return JsonConvert.DeserializeObject<T>(json);
            }
         }
         // An unset bool setting therefore reads as false.
         return default;
      }

      public IEnumerable<string> GetAllRootKeys()
      {
         var scope = _writeScope.ToString();
         // Stored keys of the write scope plus pending ones, minus pending deletions; an unchanged
         // key gets "" from GetValueOrDefault and so stays.
         return owner._settings.Find(x => x.Scope == scope).Select(x => x.Key)
            .Union(_changes.Keys).Where(key => _changes.GetValueOrDefault(key, "") != null).ToArray();
      }

      public void Set<T>(string rootKey, T value) => _changes[rootKey] = JsonConvert.SerializeObject(value);

      public void Delete(string rootKey) => _changes[rootKey] = null;

      public Task CommitAsync(CancellationToken cancellationToken = default)
      {
         var database = owner._database;
         database.BeginTrans();
         try
         {
            foreach (var (key, json) in _changes)
            {
               var id = StoredSetting.GetId(_writeScope, key);
               if (json == null)
                  owner._settings.Delete(id);
               else
                  owner._settings.Upsert(new StoredSetting { Id = id, Scope = _writeScope.ToString(), Key = key, Json = json });
            }
            database.Commit();
         }
         catch
         {
            database.Rollback();
            // The changes are kept when the write fails, so a later CommitAsync tries them again.
            throw;
         }
         // Cleared only after a successful commit.
         _changes.Clear();
         return Task.CompletedTask;
      }

      // Changes not committed are dropped.
      public void Dispose() => _changes.Clear();
   }

   /// <summary>
   /// Scope holds the ToString form so GetAllRootKeys can find a scope's rows by it.
   /// </summary>
   private class StoredSetting
   {
      public string Id { get; set; } = "";
      public string Scope { get; set; } = "";
      public string Key { get; set; } = "";
      public string Json { get; set; } = "";

      /// <summary>
      /// For scope User/5 and key "Theme" the id is "User/5/Theme".
      /// </summary>
      public static string GetId(SettingsScope scope, string rootKey) => scope + "/" + rootKey;
   }
}

public interface IGlobalAppSettingsSnapshot
{
   string DataDir();

   T? Get<T>(string rootKey);
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
   IEnumerable<string> GetAllRootKeys();

   void Set<T>(string rootKey, T value);

   void Delete(string rootKey);

   Task CommitAsync(CancellationToken cancellationToken = default);
}

public record SettingsScope(string Type, string Id)
{
   public static readonly SettingsScope Global = new("Global", "");

   /// <summary>
   /// The global scope prints as "Global/", since its Id is empty.
   /// </summary>
   public override string ToString() => Type + "/" + Id;
}
