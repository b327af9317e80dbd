namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The field values of one change-log entity; a later value for the same field replaces an earlier
/// one.
/// </summary>
public class EntityValues
{
   public IReadOnlyDictionary<string, object> Values { get; }

   private EntityValues(IReadOnlyDictionary<string, object> values)
   {
      Values = values;
   }

   public static EntityValues CreateNonNullValues(params KeyValuePair<string, object?>[] values)
   {
      var result = new Dictionary<string, object>();
      foreach (var (key, value) in values)
      {
         if (value != null)
         {
            result[key] = value;
         }
      }
      return new EntityValues(result);
   }
}

/// <summary>
/// A change-log entry; EntityId is the id the entity got in the change log.
/// </summary>
public record Change(int EntityId);

/// <summary>
/// An activity's time span; only a start before its end makes one.
/// </summary>
public record ActivityTimeInterval(DateTime StartTime, DateTime EndTime)
{
   public static ActivityTimeInterval? CreateValidOrNull(DateTime? startTime, DateTime? endTime)
   {
      return startTime < endTime ? new ActivityTimeInterval(startTime.Value, endTime.Value) : null;
   }

   public KeyValuePair<string, object?> CreateFieldValue() => new("timeInterval", this);
}
