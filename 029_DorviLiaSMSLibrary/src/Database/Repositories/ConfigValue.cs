/*
 * Holds one resolved configuration entry whose Value is JSON text. GetValue deserializes it into
 * T, returning default for null or empty text, and IsConfigIdEqual compares against a ConfigIds
 * member's integer value.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.SMS.Library.Database.Repositories;

public class ConfigValue
{
    public int ConfigId { get; set; }
    public string Value { get; set; }
    public int ConfigVersion { get; set; }

    public bool IsConfigIdEqual(ConfigIds configId)
    {
        return this.ConfigId == (int)configId;
    }

    public T? GetValue<T>()
    {
        if (string.IsNullOrEmpty(Value))
        {
            return default;
        }
        return JsonConvert.DeserializeObject<T>(this.Value);
    }
}
