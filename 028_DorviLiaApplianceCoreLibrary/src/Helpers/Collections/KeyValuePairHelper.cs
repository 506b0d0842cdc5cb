/*
 * Parses lines of key=value text into an ordered list of pairs, splitting each line at the first
 * separator and trimming both sides. Blank lines are dropped before numbering, and duplicate keys
 * are kept in their original order.
 */
namespace DorviLia.Appliance.Core.Library.Helpers.Collections;

public static class KeyValuePairHelper
{
    public static List<KeyValuePair<string, string?>> LoadKeyvaluedata_fromText(string text, string contextinfoForText_forLogging, char keyvalueSeperator = '=')
    {
        var keyvalues = new List<KeyValuePair<string, string?>>();
        // Null, empty or whitespace-only text gives an empty list instead of an error.
        if (string.IsNullOrWhiteSpace(text)) return keyvalues;

       
        var texts = text.Replace("\r", "").Split('\n')
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();
        int linenumber = 0;
        foreach (var line in texts)
        {
            linenumber++;
            if (string.IsNullOrWhiteSpace(line)) continue;
            int seperatorIndex = line.IndexOf(keyvalueSeperator);
            // A line without the separator aborts the whole parse, and pairs already read are
            // discarded along with the thrown exception.
            if (seperatorIndex == -1) throw new Exception($"Unexpected line in '{contextinfoForText_forLogging ?? "text-without-context"}'. Line {linenumber} did not contain '{keyvalueSeperator}'-character.");
            
            var key = line.Substring(0, seperatorIndex).Trim();
            if (seperatorIndex >= line.Length)
            {
                keyvalues.Add(new KeyValuePair<string, string?>(key, null));
                continue;
            }
            // Splitting at the first separator keeps any later separators in the value: "url=a=b"
            // gives key "url" and value "a=b".
            var value = line.Substring(seperatorIndex + 1).Trim();
            keyvalues.Add(new KeyValuePair<string, string?>(key, value));
        }
        return keyvalues;
    }
}
