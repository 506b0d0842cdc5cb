/*
 * Declares the contract for reading the stored configuration and writing it back one section at a
 * time. Each section has its own SaveAndDeploy overload. These take the section, a dataFreshness
 * DateTime and optional user and page strings that default to empty, and return a DateTime. A
 * whole FullConfig has a separate overload, and a generic overload accepts any other chunk type.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.V2;

using DorviLia.Core.Integrations;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;



namespace DorviLia.ConfigV2.Services;


public interface IConfigV2RepoService
{
    Task<FullConfig> GetSavedConfig();

    /// <summary>
    /// Every section overload has this same shape, so callers can leave out the user and page
    /// strings.
    /// </summary>
    Task<DateTime> SaveAndDeploy(DialInConfig dialIn, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(ConferenceSettings conferenceSettings, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<List<MCU>> GetVmrProvisioningConnections();
    Task<DateTime> SaveAndDeploy(CiscoVideoSystemsConfig ciscoVideoSystems, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    /// <summary>
    /// Takes no arguments and returns no value, so callers learn that it finished only by awaiting
    /// the task.
    /// </summary>
    Task ResetConfig();
    Task<DateTime> SaveAndDeploy(CalendarSyncConfig calendarSync, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(ControlServiceConfig controlService, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    /// <summary>
    /// This overload takes no dataFreshness and returns a plain Task. A call such as
    /// SaveAndDeploy(fullConfig, someDate) cannot bind here, because a DateTime is not a string, so
    /// it goes to the generic overload with T as FullConfig.
    /// </summary>
    Task SaveAndDeploy(FullConfig config, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(JoinByIdConfig joinById, DateTime dataFreshness, string user = "", string triggeredFromPage = "");

    /// <summary>
    /// A List&lt;GraphConnection&gt; argument matches both this overload and the generic one
    /// exactly, and C# then prefers this non-generic overload.
    /// </summary>
    Task<DateTime> SaveAndDeploy(List<GraphConnection> graphConnections, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(List<GoogleCalendarWithUserAccount> googleConnections, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(List<EwsConnection> ewsConnections, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(List<CiscoMeetingServerConnection> connections, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(List<VmrPoolViewModel> pools, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(List<EmailTemplate> templates, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(List<VideoSystemVM> videoSystems, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(GatewayCloudConnection gatewayCloudConnection, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(NetworkProxyConfig networkProxyConfig, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(OneButtonToPushConfig oneButtonToPushConfig, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(Config.Library.Models.ViewModels.WebexManifestConnection webexIntegration, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(TeamsCertificateConfig teamsRootCertificate, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    Task<DateTime> SaveAndDeploy(NginxCertificateViewModel certificateConfig, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
    /// <summary>
    /// Takes chunk types that have no overload of their own. A value whose static type derives from
    /// a listed parameter type also binds here, because T matches it exactly.
    /// </summary>
    Task<DateTime> SaveAndDeploy<T>(T configChunk, DateTime dataFreshness, string user = "", string triggeredFromPage = "");
}
