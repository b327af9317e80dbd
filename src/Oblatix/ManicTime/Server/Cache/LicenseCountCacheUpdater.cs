using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Cache;

/// <summary>
/// Keeps the count of active users that the licence counts in the global settings.
/// </summary>
public class LicenseCountCacheUpdater(IUserDatabase userDatabase, GlobalAppSettings globalAppSettings)
{
   public async Task UpdateUsersCountAsync(CancellationToken cancellationToken)
   {
      var count = (await userDatabase.GetUsersAsync(cancellationToken)).Length;
      using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
      updater.Set("LicenseUsersCount", count);
      await updater.CommitAsync(cancellationToken);
   }
}
