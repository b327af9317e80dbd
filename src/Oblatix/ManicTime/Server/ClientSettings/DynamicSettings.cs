using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// Settings JSON edited key by key; keys that are not updated keep their values.
/// </summary>
public class DynamicSettings(string json)
{
    private readonly JObject _values = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);

    public DynamicSettings Update(string key, object value)
    {
        _values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _values.ToString(Formatting.None);
}
