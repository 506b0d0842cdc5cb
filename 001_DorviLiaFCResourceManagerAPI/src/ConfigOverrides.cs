/*
 * Reads the server zone sequence from an environment variable once, when the object is built, and
 * logs a summary of the zones it will use. The constructor stores the trimmed value in
 * ServerZoneSequence. GetConfigLogMessage then splits it through ZoneHelper into an ordered list
 * and formats one line per zone.
 */
using Microsoft.Extensions.Logging;
using DorviLia.FC.ResourceManagerAPI.Helpers;
using System;
using System.Linq;
using static DorviLia.Core.Library.Log.ModernLog.LoggerMethodnameExtensions;

namespace DorviLia.FC.ResourceManagerAPI;

public class ConfigOverrides : IConfigOverrides
{
    private readonly ILogger<ConfigOverrides> _logger;
    public string ServerZoneSequence { get; private set; }

    public ConfigOverrides(ILogger<ConfigOverrides> logger)
    {
        _logger = logger;

        // Runs during construction, so ServerZoneSequence is set and logged before any caller can
        // read it.
        SetConfig();
    }

    private void SetConfig()
    {
        ServerZoneSequence = GetServerZoneSequence();

        var configLog = GetConfigLogMessage();
        _logger.JalviviaInformation(configLog);
    }

    public string GetConfigLogMessage()
    {
        var zones = ZoneHelper.CreateZonePriorityList(ServerZoneSequence, _logger);
        string? sequenceString = null;

        // There are three layouts: no zones gives one fallback line, one zone is shown alone, and
        // more zones are numbered from 1, e.g. zones a and b give Zone 1: 'a' and Zone 2: 'b'.
        if (zones.Count == 0)
        {
            sequenceString = Environment.NewLine + $"- NoConfiguration: Will treat everything as one single zone";
        }
        else if (zones.Count == 1)
        {
            sequenceString = Environment.NewLine + $"- OneSingleZone: '{zones.First()}'";
        }
        else
        {
            int nrInSequence = 1;
            foreach (var zone in zones)
            {
                sequenceString += $"{Environment.NewLine}- Zone {nrInSequence}: '{zone}'";
                nrInSequence++;
            }
        }

        return $"---------------------------------\nCONFIG THAT WILL BE USED\n\n[{EnvironmentKeys.SERVER_ZONE_SEQUENCE}]{sequenceString}\n---------------------------------";
    }

    private string? GetServerZoneSequence()
    {
        string? value = null;

        try
        {
            string? environmentValue = Environment.GetEnvironmentVariable(EnvironmentKeys.SERVER_ZONE_SEQUENCE);
            // An unset or whitespace-only value leaves the result null.
            var found = !string.IsNullOrWhiteSpace(environmentValue);

            if (found)
            {
                value = environmentValue!.Trim();
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to parse the overridden value of environment variable '{EnvironmentKeys.SERVER_ZONE_SEQUENCE}'. Defaulting to '{value}'.");
        }

        return value;
    }
}
