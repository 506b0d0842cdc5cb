/*
 * Wraps a GrafanaConf instance and hands Create and GetConfig to it. It adds its own change check
 * against /etc/grafana/grafana.ini and a helper that restarts grafana-server through systemd.
 * IsChanged calls GetConfig, so the comparison uses the same generated text that Create would
 * write. The base constructor receives the name "GrafanaV9Container", so a marker file
 * handsoff_grafanav9container under the root folder's tmp/donmordgud sets IsTurnedOff.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.Crossplatform;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.Linux;
using DorviLia.Appliance.Core.Library.OperatingSystems;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

public class GrafanaV9Container : IConfigurationManager
{
    private readonly GrafanaConf _grafanaConf;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<GrafanaV9Container> _logger;

    /// <summary>
    /// Registers RestartTheService as the action wanted when this config changes.
    /// Helper.GetOsType() is called twice: once for the base and once for GrafanaConf.
    /// </summary>
    public GrafanaV9Container(ILoggerFactory loggerFactory)
        : base(
            "GrafanaV9Container",
            Helper.GetOsType(),
            ConfigchangeConsequenceEnum.RestartTheService
        )
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<GrafanaV9Container>();
        // GrafanaConf is built from the same logger factory and OS type and does all of the
        // rendering and writing for this class.
        _grafanaConf = new GrafanaConf(loggerFactory, Helper.GetOsType());
    }

    public override bool IsChanged(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        var genFile = "/etc/grafana/grafana.ini";
        // On a host with no grafana.ini, the method returns false without generating any config,
        // so nothing is reported as changed.
        if (!File.Exists(genFile))
        {
            return false;
        }

        // The rendered config is passed as a one-element collection, together with a grafana.ini
        // path in the system temp folder, and the method returns the result of
        // SharedFileGenerator.IsFileChanged.
        bool returnvalue = SharedFileGenerator.IsFileChanged(
            genFile,
            Path.Combine(Path.GetTempPath(), "grafana.ini"),
            [GetConfig(currentDeployedConfigInDatabase)],
            _logger,
            true
        );
        _logger.JalviviaDebug($"Keycloak config {genFile} IsChanged: {returnvalue}");
        return returnvalue;
    }

    #region restart-service
    public void RestartGrafanaService()
    {
        // The using declaration disposes SystemdControl at the end of the try block. Anything
        // thrown while it is built or disposed is logged and swallowed, so the caller gets no
        // failure signal.
        try
        {
            _logger.JalviviaInformation("Restarting grafana-server service");
            using SystemdControl systemdControl = new SystemdControl(_loggerFactory.CreateLogger<SystemdControl>(), "restart", "grafana-server.service", 60, false);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed on starting grafana-server.service");
        }
    }
    #endregion

    #region implement abstracts
    public override bool Create(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        return _grafanaConf.Create(currentDeployedConfigInDatabase);
    }

    public override string GetConfig(ChangedConfigurationSet currentDeployedConfigInDatabase)
    {
        return _grafanaConf.GetConfig(currentDeployedConfigInDatabase);
    }
    #endregion
}
