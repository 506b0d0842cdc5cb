/*
 * Deep-copies an object by serializing it to JSON and back with System.Text.Json default options.
 * Only what that serializer writes and reads by default is copied: public properties are copied
 * but public fields are not, and a null source comes back as null.
 */
using System.Text.Json;

namespace DorviLia.Appliance.Core.Library.ExtensionMethods;

public static class DeepCloneExtensions
{
    public static T? DeepClone<T>(this T source) where T : class
    {
        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source));
    }
}
