using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
   /// <summary>
   /// Lower-cases the first character only: "RelatedActivityId" gives "relatedActivityId".
   /// </summary>
   public static string? ToCamelCase(this string? value)
   {
      return string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];
   }

   /// <summary>
   /// Upper-cases the first character only: "relatedActivityId" gives "RelatedActivityId".
   /// </summary>
   public static string? ToPascalCase(this string? value)
   {
      return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];
   }

   public static bool EqualsIgnoringCase(this string? value, string? other)
   {
      return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
   }

   public static string ToJson(this object? value, Formatting formatting = Formatting.Indented)
   {
      return JsonConvert.SerializeObject(value, formatting);
   }
}
