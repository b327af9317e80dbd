using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// JSON options of UI requests: web defaults (camelCase names), indented or on one line.
/// </summary>
public static class UiRequestJsonOptions
{
   public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver() };

   public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() };
}
