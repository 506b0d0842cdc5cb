/*
 * Turns a comma-separated zone string into an ordered list, trimming entries and dropping blanks,
 * so " a, b,,c" gives [a, b, c]. Null input, blank input or any exception gives an empty list.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.ResourceManagerAPI.Helpers;
public class ZoneHelper
{
    public static List<string> CreateZonePriorityList(string? zonestring, ILogger logger)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(zonestring))
            {
                return [.. zonestring.Split(",", StringSplitOptions.TrimEntries).Where(s => !string.IsNullOrWhiteSpace(s))];
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to set zone-prioritylist.");
        }
        return [];
    }
}
