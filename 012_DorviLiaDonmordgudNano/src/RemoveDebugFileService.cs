/*
 * Every hour it rereads debug log settings from config, so changes take effect on the next pass,
 * and removes old debug flag files. The first removal happens one hour after start, not at start.
 * The loop ends when stoppingToken is cancelled.
 */
using Microsoft.Extensions.Hosting;

using Microsoft.Extensions.Logging;

using DorviLia.Appliance.Core.Library.ApplianceSetup;

using DorviLia.Appliance.Core.Library.Config;

using DorviLia.Appliance.Core.Library.ExtensionMethods;



namespace DorviLia.DonmordgudNano;



/// <summary>

/// Checks every hour for debug flag files

/// and removes old ones according to the debug log settings.

/// </summary>

public class RemoveDebugFileService : BackgroundService

{

    private readonly ILogger<RemoveDebugFileService> _logger;

    private readonly IConfigReader _configReader;



    public RemoveDebugFileService(ILogger<RemoveDebugFileService> logger, IConfigReader configReader)

    {

        _logger = logger;

        _configReader = configReader;

    }



    /// <inheritdoc />

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)

    {

        while (!stoppingToken.IsCancellationRequested)

        {

            await Task.Delay(TimeSpan.FromHours(1), stoppingToken).IgnoreExceptions();

            // Checked right after the wait so that a stop during the hour ends the loop without
            // one more removal pass.
            if (stoppingToken.IsCancellationRequested)

            {

                return;

            }



            DebugLogSettings debugLogSettings = DebugLogSettings.GetDebugsettingsFromConfig(_configReader, _logger);

            DebugLogSettings.AutoremoveOldDebugFlagFiles(debugLogSettings, _logger);

        }

    }

}
