/*
 * Keeps a whole configuration in memory as one FullConfig held in _config: the constructor seeds
 * it, the getters read it and the SaveAndDeploy overloads overwrite it one section at a time. Each
 * typed overload swaps its section and then calls GetSaveAndDeployResult. That call either stamps
 * a new UTC DataFreshness and returns it, or returns a faulted task when the instance was built to
 * fail. The generic overload routes a chunk by its runtime type to the matching typed overload.
 * Nothing outlives the instance.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.ConfigV2.Services;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Helpers;

public class FakeConfigRepoService : IConfigV2RepoService
{
    /// <summary>
    /// Set once by the constructor; when true every save path ends in a faulted task, though most
    /// overloads still write their section before that happens.
    /// </summary>
    private bool _alwaysFailOnSave;
    private FullConfig _config;
    /// <summary>
    /// Static, so every instance in the process shares one generated id; it links the seeded Graph
    /// connection to the calendar connection of the one-button-to-push config.
    /// </summary>
    private static readonly string MockGraphConnectionId = Guid.NewGuid().ToString();

    public FakeConfigRepoService(bool alwaysFailOnSave = false)
    {
        _alwaysFailOnSave = alwaysFailOnSave;
        // Seeds one email template per catalog definition, all with the same HTML, plus one Graph
        // connection, a one-button-to-push config pointing at it by id, and three advanced keys;
        // sections not set here keep FullConfig's defaults.
        _config = new FullConfig
        {
            EmailTemplates = EmailTemplateCatalog.Definitions.Select(d => new EmailTemplate
            {
                ConfigId = d.ConfigId,
                Html = "<h3>%subject%</h3><p>Join your meeting at %starttime% using %URI%.</p>"
            }).ToList(),
            GraphConnections =
            [
                new GraphConnection()
                {
                    Id = MockGraphConnectionId,
                    Name = "Mock Graph Connection",
                    TenantId = "mock-tenant-id",
                    ClientId = "mock-client-id",
                    ClientSecret = "mock-client-secret"
                }
            ],
            OneButtonToPushConfig = new OneButtonToPushConfig
            {
                CalendarConnectionId = MockGraphConnectionId
            },
            AdvancedKeys =
            [
                new AdvancedconfigItem
                {
                    Id = "join.useconnectwithzoom",
                    Name = "true",
                },
                new AdvancedconfigItem
                {
                    Id = "suite.offlinelicense",
                    Name = "demo-offline-license-value",
                },
                new AdvancedconfigItem
                {
                    Id = "suite.nginxratelimit.per.second",
                    Name = "20"
                },
            ]
        };
    }

    /// <summary>
    /// Result for the whole-config save: a completed task, or one faulted with a plain Exception
    /// when failure is configured; DataFreshness is left untouched either way.
    /// </summary>
    private Task GetSaveAndDeployResult()
    {
        return !_alwaysFailOnSave
            ? Task.CompletedTask
            : Task.FromException(new Exception("Fake db exception"));
    }

    /// <summary>
    /// Shared tail of the timestamped saves: on failure it returns a faulted task without touching
    /// state, otherwise it stamps DataFreshness with the current UTC time and returns that same
    /// value.
    /// </summary>
    private Task<DateTime> GetSaveAndDeployResult(DateTime dataFreshness)
    {
        if (_alwaysFailOnSave)
        {
            return Task.FromException<DateTime>(new Exception("Fake db exception"));
        }

        _config.DataFreshness = DateTime.UtcNow;

        return Task.FromResult(_config.DataFreshness);
    }

    public Task<FullConfig> GetSavedConfig()
    {
        return Task.FromResult(_config);
    }

    /// <summary>
    /// Keeps only Cisco Meeting Server connections whose ApiIntegration contains GraphAPI and maps
    /// each to an MCU with id, name and address, component type and no locations; two connections
    /// where one lists GraphAPI yield a one-item list.
    /// </summary>
    public Task<List<MCU>> GetVmrProvisioningConnections()
    {
        return Task.FromResult(_config.CiscoMeetingServerConnections
            .Where(c => c.ApiIntegration.Contains(APIIntegration.GraphAPI))
            .Select(c => new MCU
            {
                Id = c.Id,
                Name = c.Name,
                address = c.Address,
                ConnectionType = ConnectionType.Component,
                locations = new List<string>()
            })
            .ToList());
    }

    /// <summary>
    /// Checks for failure before any write, so a failing instance leaves VmrPools and the video
    /// system pool assignments unchanged.
    /// </summary>
    public Task<DateTime> SaveAndDeploy(List<VmrPoolViewModel> pools, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        if (_alwaysFailOnSave)
        {
            return GetSaveAndDeployResult(dataFreshness);
        }

        // Pools pass through VmrPoolHelper.PrepareForSave before being stored, and the orphan
        // check below runs against that stored result.
        _config.VmrPools = VmrPoolHelper.PrepareForSave(pools);

        // Detaches any video system whose VmrPoolId matches no saved pool: with saved pools A and
        // B, a system on pool C gets an empty id while systems on A or B keep theirs.
        foreach (var v in _config.VideoSystems.Where(v =>
                     !_config.VmrPools.Any(p => p.Id == v.VmrPoolId)))
        {
            v.VmrPoolId = string.Empty;
        }

        return GetSaveAndDeployResult(dataFreshness);
    }

    /// <summary>
    /// Like most section overloads, this stores the section before the failure check, so a failing
    /// instance still changes the config and only the returned task faults.
    /// </summary>
    public Task<DateTime> SaveAndDeploy(CalendarSyncConfig calendarSync, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        _config.CalendarSync = calendarSync;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(ControlServiceConfig controlService, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        _config.ControlService = controlService;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(CiscoVideoSystemsConfig ciscoVideoSystems, DateTime dataFreshness,
        string user = "",
        string triggeredFromPage = "")
    {
        _config.CiscoVideoSystems = ciscoVideoSystems;
        return GetSaveAndDeployResult(dataFreshness);
    }

    /// <summary>
    /// Swaps in a default FullConfig, dropping the seeded templates, Graph connection and advanced
    /// keys; it never faults, even on a failing instance.
    /// </summary>
    public Task ResetConfig()
    {
        _config = new FullConfig();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the entire config object without stamping DataFreshness; on a failing instance the
    /// replacement is kept and only the task faults.
    /// </summary>
    public Task SaveAndDeploy(FullConfig config, string user = "", string triggeredFromPage = "")
    {
        _config = config;
        return GetSaveAndDeployResult();
    }

    public Task<DateTime> SaveAndDeploy(JoinByIdConfig joinById, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        _config.JoinById = joinById;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(List<GraphConnection> graphConnections, DateTime dataFreshness,
        string user = "", string triggeredFromPage = "")
    {
        _config.GraphConnections = graphConnections;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(List<GoogleCalendarWithUserAccount> googleConnections, DateTime dataFreshness,
        string user = "", string triggeredFromPage = "")
    {
        _config.GoogleConnections = googleConnections;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(List<EwsConnection> ewsConnections, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        _config.EwsConnections = ewsConnections;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(List<VideoSystemVM> videoSystems, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        _config.VideoSystems = videoSystems;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(List<CiscoMeetingServerConnection> connections, DateTime dataFreshness,
        string user = "", string triggeredFromPage = "")
    {
        _config.CiscoMeetingServerConnections = connections;
        return GetSaveAndDeployResult(dataFreshness);
    }

    /// <summary>
    /// Merges rather than replaces, and checks for failure before touching the list.
    /// </summary>
    public Task<DateTime> SaveAndDeploy(List<EmailTemplate> templates, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        if (_alwaysFailOnSave)
        {
            return GetSaveAndDeployResult(dataFreshness);
        }

        foreach (var template in templates)
        {
            var configTemplate =
                _config.EmailTemplates.FindIndex(t => t.ConfigId == template.ConfigId);
            // Incoming templates only overwrite entries with the same ConfigId, so the list never
            // grows: given X and Y where only X exists, X is replaced in place and Y is dropped;
            // if two incoming share a ConfigId, the later one wins.
            if (configTemplate >= 0)
                _config.EmailTemplates[configTemplate] = template;
        }

        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(NetworkProxyConfig networkProxyConfig, DateTime dataFreshness,
        string user = "", string triggeredFromPage = "")
    {
        _config.NetworkProxy = networkProxyConfig;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(OneButtonToPushConfig oneButtonToPushConfig, DateTime dataFreshness,
        string user = "",
        string triggeredFromPage = "")
    {
        _config.OneButtonToPushConfig = oneButtonToPushConfig;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(DorviLia.Config.Library.Models.ViewModels.WebexManifestConnection webexIntegration, DateTime dataFreshness,
        string user = "", string triggeredFromPage = "")
    {
        _config.WebexIntegration = webexIntegration;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(TeamsCertificateConfig teamsRootCertificate, DateTime dataFreshness,
        string user = "", string triggeredFromPage = "")
    {
        _config.TeamsCertificateConfig = teamsRootCertificate;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(NginxCertificateViewModel certificateConfig, DateTime dataFreshness,
        string user = "", string triggeredFromPage = "")
    {
        _config.CertificateConfig = certificateConfig;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy(GatewayCloudConnection gatewayCloudConnection, DateTime dataFreshness,
        string user = "", string triggeredFromPage = "")
    {
        _config.GatewayCloudConnection = gatewayCloudConnection;
        return GetSaveAndDeployResult(dataFreshness);
    }

    /// <summary>
    /// Awaits the result first, so on a failing instance the exception surfaces here before DialIn
    /// is written; on success DialIn is set after DataFreshness has been stamped.
    /// </summary>
    public async Task<DateTime> SaveAndDeploy(DialInConfig dialIn, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        var now = await GetSaveAndDeployResult(dataFreshness);
        _config.DialIn = dialIn;
        return now;
    }

    /// <summary>
    /// The early failure check keeps ConferenceSettings unchanged when saves are set to fail.
    /// </summary>
    public Task<DateTime> SaveAndDeploy(ConferenceSettings conferenceSettings, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        if (_alwaysFailOnSave)
        {
            return GetSaveAndDeployResult(dataFreshness);
        }

        _config.ConferenceSettings = conferenceSettings;
        return GetSaveAndDeployResult(dataFreshness);
    }

    public Task<DateTime> SaveAndDeploy<T>(T configChunk, DateTime dataFreshness, string user = "",
        string triggeredFromPage = "")
    {
        // Matches the chunk's runtime type against eleven types only; anything else, including a
        // null chunk and types with their own overload such as JoinByIdConfig, falls to the
        // default arm, which stamps freshness without storing anything.
        return configChunk switch
        {
            DialInConfig dialInConfig => SaveAndDeploy(dialInConfig, dataFreshness, user, triggeredFromPage),
            ConferenceSettings conferenceSettings => SaveAndDeploy(conferenceSettings, dataFreshness, user,
                triggeredFromPage),
            CiscoVideoSystemsConfig ciscoVideoSystemsConfig => SaveAndDeploy(ciscoVideoSystemsConfig, dataFreshness,
                user,
                triggeredFromPage),
            CalendarSyncConfig calendarSyncConfig => SaveAndDeploy(calendarSyncConfig, dataFreshness, user,
                triggeredFromPage),
            ControlServiceConfig controlServiceConfig => SaveAndDeploy(controlServiceConfig, dataFreshness, user,
                triggeredFromPage),
            List<EwsConnection> ewsConnections => SaveAndDeploy(ewsConnections, dataFreshness, user, triggeredFromPage),
            List<CiscoMeetingServerConnection> ciscoMeetingServerConnections =>
                SaveAndDeploy(ciscoMeetingServerConnections, dataFreshness, user, triggeredFromPage),
            List<VmrPoolViewModel> pools => SaveAndDeploy(pools, dataFreshness, user, triggeredFromPage),
            List<EmailTemplate> emailTemplates => SaveAndDeploy(emailTemplates, dataFreshness, user,
                triggeredFromPage),
            GatewayCloudConnection gatewayCloudConnection => SaveAndDeploy(gatewayCloudConnection, dataFreshness, user,
                triggeredFromPage),
            NginxCertificateViewModel nginxCertificateViewModel => SaveAndDeploy(nginxCertificateViewModel,
                dataFreshness, user, triggeredFromPage),
            _ => GetSaveAndDeployResult(dataFreshness)
        };
    }
}
