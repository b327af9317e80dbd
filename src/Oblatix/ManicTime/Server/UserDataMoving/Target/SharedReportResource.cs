/*
 * Flat copy of a SharedReport's id, hash, name, tag combinations and billable filter type, built
 * by Create.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class SharedReportResource
{
   public int Id { get; set; }
   public string? Hash { get; set; }
   public string? Name { get; set; }
   public string[]? TagCombinations { get; set; }
   public int BillableFilterType { get; set; }

   public static SharedReportResource Create(SharedReport sharedReport)
   {
      // TagCombinations is an array reference, so the resource and the report share one array
      // instance.
      return new SharedReportResource
      {
         Id                 = sharedReport.Id,
         Hash               = sharedReport.Hash,
         Name               = sharedReport.Name,
         TagCombinations    = sharedReport.TagCombinations,
         BillableFilterType = sharedReport.BillableFilterType
      };
   }
}
