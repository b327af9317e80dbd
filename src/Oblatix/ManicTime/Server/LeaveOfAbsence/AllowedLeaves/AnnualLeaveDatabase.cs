using LiteDB;
using Oblatix.ManicTime.Server.Data.LiteDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// A user's paid leave allowance for one year, in days.
/// </summary>
public class AnnualLeave : UserRecord
{
   public int Year { get; set; }
   public decimal Days { get; set; }
}

public class AnnualLeaveDatabase(LiteDatabase database)
{
   private readonly ILiteCollection<AnnualLeave> _annualLeaves = database.GetCollection<AnnualLeave>("annualLeaves");

   /// <summary>
   /// Gives the user an allowance of 0 days for the current year unless one is stored.
   /// </summary>
   public Task EnsurePaidLeaveYearAllowanceAsync(int userId, CancellationToken cancellationToken)
   {
      var year = DateTime.Today.Year;
      if (!_annualLeaves.Exists(a => a.UserId == userId && a.Year == year))
         _annualLeaves.Insert(new AnnualLeave { UserId = userId, Year = year });
      return Task.CompletedTask;
   }

   public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_annualLeaves.FindAll().ToArray());

   public IAsyncEnumerable<AnnualLeave> ReadAsync(CancellationToken cancellationToken) => _annualLeaves.FindAll().ToAsyncEnumerable();

   public Task DeleteAsync(int id, CancellationToken cancellationToken) => Task.FromResult(_annualLeaves.Delete(id));
}
