/*
 * Wakes once an hour and, when the current UTC hour equals the configured hour, runs a daily
 * maintenance pass unless a restart has been requested. The pass first checks the license, which
 * can stop the host application and end the pass early. It then runs three profiled steps in
 * order: checking the configured MCU locations, reporting leftover spaces on MCUs, and deleting
 * data older than the retention window. The instance registers itself as a critical service with
 * the restart service and reports its state through IsRunning.
 */
using System.Data;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database.Repositories;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library;
using DorviLia.SMS.Library.Database;
using Dapper;
using Microsoft.VisualBasic;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Models;
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.DalroTra;
using System.Net.Http.Json;

namespace DorviLia.SMS.Service.Threads;

internal class DailyMaintenanceThread : RunAsThread, ICriticalService
{
    private readonly ILogger<DailyMaintenanceThread> _logger;
    private static Version lastUpgradeNotificationSent;
    private readonly ApplicationSettings _appSettings;
    private readonly IMCUIntegrationManager mcuIntegrationManager;
    /// <summary>
    /// UTC hour from 0 to 23, compared against DateTime.UtcNow.Hour; it defaults to 2, and a value
    /// outside that range never matches.
    /// </summary>
    private int hourToRun24Hour;
    private SensorDataRepository sensorDataRepository;
    private ScheduledMeetingRepository scheduledMeetingRepository;
    private IDbConnectionFactory DbConnectionFactory { get; }
    private CoreMeetingRepository Coremeetingrepository { get; }
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly RequestRestartService requestRestartService;
    private readonly ILicenseReader licenseReader;
    private readonly IMiniProfiler _joinMiniProfiler;
    private readonly NotificationManager _notificationManager;

    /// <summary>
    /// Exposes the base worker loop's state as the ICriticalService status seen by the restart
    /// service it registers with.
    /// </summary>
    public bool IsRunning => IsWorkerloopRunning;

    /// <summary>
    /// The base interval of 60 * 60 seconds makes the loop tick about once per hour, so only a tick
    /// that falls within the target hour does any work.
    /// </summary>
    public DailyMaintenanceThread(
        ILogger<DailyMaintenanceThread> logger,
        ApplicationSettings appsettings,
        IMCUIntegrationManager mcuIntegrationManager,
        SensorDataRepository sensorDataRepository,
        IDbConnectionFactory dbConnectionFactory,
        ScheduledMeetingRepository scheduledMeetingRepository,
        IHostApplicationLifetime hostApplicationLifetime,
        RequestRestartService requestRestartService,
        CoreMeetingRepository meetingrepository,
        ILicenseReader licenseReader,
        IMiniProfiler joinMiniProfiler,
        NotificationManager notificationManager,
        int hourtorun24hour = 2)
        : base(
            logger,
            nameof(DailyMaintenanceThread),
            60 * 60 // Run every hour, identify if it's actually this service's turn to run
        )
    {
        _logger = logger;

        hourToRun24Hour = hourtorun24hour;
        _appSettings = appsettings;
        this.mcuIntegrationManager = mcuIntegrationManager;
        DbConnectionFactory = dbConnectionFactory;
        lastUpgradeNotificationSent = new Version(0, 0, 0);
        this.sensorDataRepository = sensorDataRepository;
        this.scheduledMeetingRepository = scheduledMeetingRepository;
        this.hostApplicationLifetime = hostApplicationLifetime;
        this.requestRestartService = requestRestartService;
        Coremeetingrepository = meetingrepository;
        this.licenseReader = licenseReader;
        _joinMiniProfiler = joinMiniProfiler;
        _notificationManager = notificationManager;
        
        // Registration comes last, after every field the service might read has been assigned.
        requestRestartService.RegisterCriticalService(this);
    }

    public override void WorkerLoop()
    {
        DateTime datetime = DateTime.UtcNow;
        // With hourToRun24Hour = 2, a tick at 02:37 UTC continues and a tick at 03:05 UTC returns
        // at once.
        if (datetime.Hour != hourToRun24Hour)
            return;
        if (requestRestartService.IsRestartRequested)
            return;

        TimeZoneInfo timeZone = TimeZoneInfo.Utc;
        // GetUtcOffset on the UTC zone is always zero, so this logs an offset of 00:00:00.
        _logger.JalviviaInformation($"Running daily maintenance. Universal Time Offset: {timeZone.GetUtcOffset(DateTime.Now)}");

        // The license is checked before the profiler run starts, so a failed check leaves no
        // profiler run open.
        if (!CheckLicense())
            return;

        // Create a run for the joinminiprofiler to keep track of this execution
        // Create a fresh run for each day's execution
        _joinMiniProfiler.Start(ThreadName);

        // Verify the Pexip locations are still configured on the MCU
        using (_joinMiniProfiler.Step(nameof(VerifyPexipLocations)))
        {
            VerifyPexipLocations();
        }

        // Find ghost Acano cospaces
        using (_joinMiniProfiler.Step(nameof(CheckForGhostSpaces)))
        {
            CheckForGhostSpaces();
        }

        // Delete data older than DataRetentionDays in appsettings.json
        using (_joinMiniProfiler.Step(nameof(DeleteOldData)))
        {
            DeleteOldData();
        }

        _joinMiniProfiler.Stop();
        _logger.JalviviaInformation($"Daily maintenance complete.");
    }

    /// <summary>
    /// Both repositories share one connection and receive the same DataRetentionDays value; the
    /// core purge runs after that connection is disposed.
    /// </summary>
    private void DeleteOldData()
    {
        _logger.JalviviaInformation("Cleaning up old data in database");

        // Get a db connection and delete the old data
        using(IDbConnection connection = DbConnectionFactory.GetDbConnection())
        {
            sensorDataRepository.DeleteOldSensorData(connection, _appSettings.AdvancedSettings.DataRetentionDays);
            scheduledMeetingRepository.DeleteOldArchivedData(connection, _appSettings.AdvancedSettings.DataRetentionDays);
            if (_appSettings.AdvancedSettings.IsMiniprofilerOn)
            {
                // When profiling is on, the profiler's own data is trimmed with a fixed value of 3
                // rather than the retention setting.
                _joinMiniProfiler.ClearOldData(3);
            }
        }

        Coremeetingrepository.PurgeDatabase(_appSettings.AdvancedSettings.DataRetentionDays);
    }

    /// <summary>
    /// Returns false and asks the host to stop when the license is missing, lacks the suite option,
    /// or expired at least 48 hours ago; otherwise it returns true, possibly after sending an
    /// expiry warning.
    /// </summary>
    private bool CheckLicense()
    {
        DorviLiaLicense license = licenseReader.GetCurrentLicense();
        if (license == null)
        {
            _logger.JalviviaError("No valid license found, terminating application.");
            hostApplicationLifetime.StopApplication();
            return false;
        }
        
        //Check for suite license
        if (!licenseReader.HasSuiteOption(license))
        {
            _logger.JalviviaError("No valid license found, terminating application.");
            hostApplicationLifetime.StopApplication();
            return false;
        }
        

        if (license.ExpireAt.AddDays(2) <= DateTime.UtcNow)
        {
            _logger.JalviviaError("Terminating application 48 hours after license expired.");
            hostApplicationLifetime.StopApplication();
            return false;
        }

        // Example: ExpireAt is the 10th at 00:00 UTC. Warnings start on the 6th, and the
        // application stops on the 12th. Because this check also passes after the expiry date,
        // warnings continue through the grace period.
        if (license.ExpireAt.AddDays(-4) <= DateTime.UtcNow)
        {
            // The cast truncates toward zero, so 3.9 days shows as 3, and 1.5 days past expiry
            // shows as -1.
            int days = (int)(license.ExpireAt - DateTime.UtcNow).TotalDays;
            
            _notificationManager.notifyAdmin(NotificationTypes.GenericAdminMessage, 
                $"Your Northwind Suite license expires in {days} day(s)." +
                "<br>Please contact Northwind for more information.");
        }
        
        return true;
    }
    
    /// <summary>
    /// Fetches the MCU manager once and queries each MCU of that type in turn; nothing is logged
    /// for an MCU whose list is empty.
    /// </summary>
    private void CheckForGhostSpaces()
    {
        // Make a list of Acano MCUs
        IEnumerable<MCUConfig> mcus = _appSettings.GetAllMCUs().Where(x => x.MCUType == MCUType.Acano);
        AcanoIntegrationManager imanager = mcuIntegrationManager.GetMCUManager(MCUType.Acano) as AcanoIntegrationManager;

        // Find ghost Cospaces on each MCU
        if (imanager is null) return;
        foreach (var mcu in mcus)
        {
            List<string> ghostSpaces = imanager.GetGhostSpaces(mcu);
            if (ghostSpaces.Any())
            {
                // Acano code has a limit of 20 spaces to return in this list
                string countstring = ghostSpaces.Count.ToString();
                // A count of exactly 20 shows as "20+" because the list is capped at 20 entries,
                // so the real count may be higher.
                if (ghostSpaces.Count == 20)
                    countstring += "+";
                _logger.JalviviaInformation($"Found {countstring} ghost cospaces on {mcu.Hostname}: {string.Join(", ", ghostSpaces)}");
            }
        }
    }
    
    /// <summary>
    /// Returns early when no MCU of this type is configured, so the integration manager is never
    /// fetched in that case.
    /// </summary>
    private void VerifyPexipLocations()
    {
        // Make a list of Pexip MCUs
        if (!_appSettings.GetAllMCUs().Any(x => x.MCUType == MCUType.Pexip))
            return;

        // Exceptions are logged and not rethrown, so a failure here does not stop the later
        // maintenance steps.
        try
        {
            // Populate the pexip locations
            PexipIntegrationManager imanager = mcuIntegrationManager.GetMCUManager(MCUType.Pexip) as PexipIntegrationManager;
            if (imanager is null) return;
            // The locations are reloaded from the MCU before the check, so endpoints are compared
            // against current data.
            imanager.PopulateLocations();

            // Verify them and notify admins if there's a problem
            if (!imanager.verifyPexipLocations(_appSettings.endpoints, out string problemendpoints))
            {
                // The message is built as HTML, with a <br> placed before the list of problem
                // endpoints.
                _notificationManager.notifyAdmin(NotificationTypes.VideoRoomsPexipLocation, $"One or more video systems are configured with a Pexip Location that no longer exists on the MCU:<br>{problemendpoints}");
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Failed to verify pexip locations");
        }
    }
}
