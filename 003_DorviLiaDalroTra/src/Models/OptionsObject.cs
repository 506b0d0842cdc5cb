/*
 * Holds license options as string pairs in OptionsData, with typed setters that overwrite and
 * typed getters that fall back to defaults. Each AddOption overload converts its value to text,
 * logs to the console when it replaces an existing key, and stores it. GetInt, GetBool and
 * GetValue read the text back and parse it, and ToPrettyString renders every pair on one line.
 */
using System.Text;

namespace DorviLia.DalroTra.Models;

public class OptionsObject
{
    // Load all options as a dictionary of key value string pairs
    // All bool's will be stored low case, and represented as "true" and "false"
    // Ints will be stored as the full number
    // Strings will be stored as is.
    public Dictionary<string, string> OptionsData = new Dictionary<string, string>();

    public void AddOption(string key, bool value)
    {
        if (OptionsData.ContainsKey(key))
        {
            Console.WriteLine($"Option: {key} is already added, was {OptionsData[key]}, will change to {value}");
        }

        // bool.ToString gives 'True' or 'False', which is lowered here to 'true' or 'false'.
        OptionsData[key] = value.ToString().ToLowerInvariant();
    }

    public void AddOption(string key, int value)
    {
        if (OptionsData.ContainsKey(key))
        {
            Console.WriteLine($"Option: {key} is already added, was {OptionsData[key]}, will change to {value}");
        }

        OptionsData[key] = value.ToString();
    }

    public void AddOption(string key, string value)
    {
        if (OptionsData.ContainsKey(key))
        {
            Console.WriteLine($"Option: {key} is already added, was {OptionsData[key]}, will change to {value}");
        }

        OptionsData[key] = value;
    }

    public int GetInt(string key)
    {
        if (!OptionsData.ContainsKey(key))
        {
            Console.WriteLine("Option: " + key + " does not exists in current license");
            return 0;
        }

        var result = 0;
        // Trims first, so ' 42 ' reads as 42; missing or unparsable values give 0.
        if (int.TryParse(OptionsData[key].Trim(), out result))
        {
            return result;
        }

        Console.WriteLine($"Option: {key} with value: {OptionsData[key]} can't be read as a number, defaulting to 0");
        return 0;
    }

    public bool GetBool(string key)
    {
        if (!OptionsData.ContainsKey(key))
        {
            Console.WriteLine("Option: " + key + " does not exists in current license");
            return false;
        }

        // Case-insensitive after trimming: ' Yes ' or 'OK' is true, and anything else, including
        // 'no' or '2', is false.
        string itemvalue = OptionsData[key].Trim().ToLower();
        if (itemvalue == "true" || itemvalue == "1" || itemvalue == "yes" || itemvalue == "t" || itemvalue == "y" || itemvalue == "ok")
        {
            return true;
        }

        return false;
    }

    public string GetValue(string key)
    {
        if (!OptionsData.ContainsKey(key))
        {
            // Missing keys give null here, without the console message the other getters print.
            return null;
        }

        return OptionsData[key];
    }

    public override string ToString()
    {
        return ToPrettyString();
    }

    public string ToPrettyString(string delimerer = ", ")
    {
        var output = new StringBuilder();
        string separate = string.Empty;
        // The separator goes before every item but the first, e.g. 'a: 1, b: true'; an empty
        // dictionary gives ''.
        foreach (var item in OptionsData)
        {
            output.Append(separate);
            output.Append(item.Key).Append(": ").Append(item.Value.ToString());
            separate = delimerer;
        }

        return output.ToString().Trim();
    }
}
