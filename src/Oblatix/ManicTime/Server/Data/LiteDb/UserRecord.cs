using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Data.LiteDb;

/// <summary>
/// A stored record that belongs to one user, and to the tenant of the user context it was made in.
/// </summary>
public abstract class UserRecord
{
   public int Id { get; set; }
   public int UserId { get; set; }
   public string Tenant { get; set; } = CurrentTenant;

   public static string CurrentTenant => UserContext.Current?.User?.Tenant;
}
