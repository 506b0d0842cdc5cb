/*
 * Wraps Newtonsoft.Json with default settings: ToJson serializes any value to a JSON string, and
 * Deserialize reads one back into T.
 */
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.ExtensionMethods;

public static class JsonExtensions
{
    public static string ToJson<T>(this T objToConvert)
    {
        return JsonConvert.SerializeObject((object) objToConvert);
    }

    public static T Deserialize<T>(this string stringToConvert)
    {
        return JsonConvert.DeserializeObject<T>(stringToConvert);
    }
}
