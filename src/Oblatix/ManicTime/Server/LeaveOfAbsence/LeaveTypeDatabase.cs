using LiteDB;
using Oblatix.ManicTime.Server.Data.LiteDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveType : UserRecord
{
   public string Name { get; set; }
}

/// <summary>
/// Each user's leave types; a new user gets one, "Vacation".
/// </summary>
public class LeaveTypeDatabase(LiteDatabase database)
{
   internal readonly ILiteCollection<LeaveType> LeaveTypes = database.GetCollection<LeaveType>("leaveTypes");

   public Task AddDefaultLeaveTypes(int userId, CancellationToken cancellationToken) =>
      Task.FromResult(LeaveTypes.Insert(new LeaveType { UserId = userId, Name = "Vacation" }));

   public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
      Task.FromResult(LeaveTypes.DeleteMany(t => t.Tenant == UserRecord.CurrentTenant));
}

/// <summary>
/// A user's leave data: the leave types.
/// </summary>
public class LeaveService(LeaveTypeDatabase leaveTypeDatabase)
{
   public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
      Task.FromResult(leaveTypeDatabase.LeaveTypes.DeleteMany(t => t.UserId == userId));
}
