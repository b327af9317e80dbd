/*
 * Reads the multitenancy setting from the global scope anew on each Enabled access.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
   bool Enabled { get; }
}

public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
   public bool Enabled => globalAppSettings.GetSnapshotForGlobalScope().MultitenancyEnabled();
}
