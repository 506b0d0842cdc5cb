/*
 * Turns stored text into a DonmordgudStateEnum. Blank text gives NOT_SET; other text is trimmed
 * and parsed by name, ignoring case. Any parse failure is logged as a warning and replaced by the
 * caller's default.
 */
using System;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
namespace DorviLia.Appliance.Core.Library.Models.Appliances.Donmordgudstates;

public static class DonmordgudstateMapper
{
    public static DonmordgudStateEnum MapStringToDonmordgudstate_autoHandleInvalidStrings(string content, ILogger logger, DonmordgudStateEnum defaultOnExceptions = DonmordgudStateEnum.NOT_SET)
    {
        try
        {
            return MapStringToAppliancetypenum(content);
        }
        catch (Exception e)
        {
            logger.JalviviaWarning($"Failed with '{e.Message}' when trying to map the donmordgudstate-string '{content}' to enum. Returning '{defaultOnExceptions}'.");
            return defaultOnExceptions;
        }
    }

    private static DonmordgudStateEnum MapStringToAppliancetypenum(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return DonmordgudStateEnum.NOT_SET;
        }

        content = content.Trim();

        // Example: " not_set " is trimmed to "not_set" and parses to NOT_SET, while an unknown
        // name throws and is caught in the public method.
        return (DonmordgudStateEnum)Enum.Parse(typeof(DonmordgudStateEnum), content, true);
    }
}
