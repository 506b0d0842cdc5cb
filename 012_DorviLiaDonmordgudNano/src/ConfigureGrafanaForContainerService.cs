/*
 * Runs once when the host starts. If grafana-server.service counts as enabled, it either disables
 * grafana in STIG mode or rebuilds grafana's configuration from the current config set, in this
 * order: write configuration, reset and validate the datasource and dashboard provisioning, fix
 * ownership of /etc/grafana, then restart the service. All work is synchronous, so ExecuteAsync
 * returns an already completed task. Configuration lookup falls back to an empty set, so Create
 * always gets a non-null argument.
 */
using Microsoft.Extensions.Hosting;

using Microsoft.Extensions.Logging;

using DorviLia.Appliance.Core.Library;

using DorviLia.Appliance.Core.Library.Config;

using DorviLia.Appliance.Core.Library.Deployer.Configbot;

using DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

using DorviLia.Appliance.Core.Library.Deployer.Configbot.Linux;

using DorviLia.Core.Library;

using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.DonmordgudNano;

/// <summary>

/// Checks if config normal or stig and configures grafana and apply config if necessary.

/// </summary>

public class ConfigureGrafanaForContainerService : BackgroundService

{

    private readonly ILogger<ConfigureGrafanaForContainerService> _logger;

    private readonly ILoggerFactory _loggerFactory;

    private readonly IConfigReader _configReader;



    public ConfigureGrafanaForContainerService(ILoggerFactory loggerFactory, IConfigReader configReader)

    {

        _logger = loggerFactory.CreateLogger<ConfigureGrafanaForContainerService>();

        _loggerFactory = loggerFactory;

        _configReader = configReader;

    }



    protected override Task ExecuteAsync(CancellationToken stoppingToken)

    {

        // ServiceStatus reports false only when systemctl output is non-empty and lacks "enabled".
        // Empty output therefore counts as enabled and configuration goes ahead.
        if (!ServiceStatus.IsServiceEnabled(_loggerFactory, "grafana-server.service", _logger))

        {

            return Task.CompletedTask;

        }



        _logger.JalviviaInformation("Configuring grafana for container");

        if (new StigHelper().IsStigModeEnabled())

        {

            _logger.JalviviaInformation("Container running in STIG mode, disabling grafana service");

            // The unit is named without the ".service" suffix here, unlike the status check and
            // the restart below.
            SystemdControl.DisableService(_loggerFactory.CreateLogger<SystemdControl>(), "grafana-server", _logger);

            return Task.CompletedTask;

        }



        GrafanaConf grafanaConf = new GrafanaConf(_loggerFactory, DorviLiaOsTypes.Linux);

        grafanaConf.Create(GetCurrentConfigurationSet());

        grafanaConf.ResetDatasourceInSqliteDb();

        grafanaConf.DeleteOldMeetingReports();

        grafanaConf.ValidateAndPushDatasource();

        grafanaConf.ValidateAndPushDashboardProvisioningFile();



        // This runs after every file is written, so new files also get grafana:grafana ownership
        // and mode 0755 before the restart reads them.
        FixOwnership.Run(_loggerFactory, "grafana", "grafana", "0755", "/etc/grafana");



        // The restart is issued by creating the SystemdControl with "restart" and a 60 timeout and
        // then disposing it; the block body is empty.
        using (SystemdControl systemdControl = new SystemdControl(_loggerFactory.CreateLogger<SystemdControl>(), "restart", "grafana-server.service", httpTimeout: 60))

        {

        }



        return Task.CompletedTask;

    }



    /// <summary>
    /// Never returns null. A read failure is logged as an error and zero settings as a warning, and
    /// both give an empty ChangedConfigurationSet.
    /// </summary>
    private ChangedConfigurationSet GetCurrentConfigurationSet()

    {

        try

        {

            ChangedConfigurationSet configSet = _configReader.GetConfigDirect();

            if (configSet.ConfigurationSettings.Count > 0)

            {

                return configSet;

            }



            _logger.JalviviaWarning("Did not find any configuration when generating grafana config.");

        }

        catch (Exception e)

        {

            _logger.JalviviaError(e, "Failed to read configuration when generating grafana config.");

        }



        return new ChangedConfigurationSet();

    }

}
