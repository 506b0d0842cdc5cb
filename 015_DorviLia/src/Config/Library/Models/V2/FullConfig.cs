/*
 * Gathers many configuration areas into one object: calendar, Graph, Google and EWS connections,
 * video systems, Webex, meeting servers, room pools, email templates, certificates, proxy,
 * conference and dial-in settings. Each property starts as an empty list, a new object or an empty
 * string, so a section missing from the input keeps a non-null default. Almost every property
 * carries ValidateObject.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.SourceGenerator;
using DorviLia.Validation;
using System;
using System.Collections.Generic;

namespace DorviLia.Config.Library.Models.V2
{
    [SelectiveHashClass]
    [StigInputValidation]
    public class FullConfig
    {
        /// <summary>
        /// Set to the UTC creation time, left out of JSON, and marked with SelectiveHashIgnore, so
        /// it is never read from or written to serialized config.
        /// </summary>
        [JsonIgnore]
        [SelectiveHashIgnore]
        public DateTime DataFreshness { get; set; } = DateTime.UtcNow;

        [ValidateObject]
        public List<GraphConnection> GraphConnections { get; set; } = new();

        [ValidateObject]
        public JoinByIdConfig JoinById { get; set; } = new();

        [ValidateObject]
        public WebexManifestConnection WebexIntegration { get; set; } = new();

        /// <summary>
        /// GatewayCloudConnection is the only section object here without ValidateObject.
        /// </summary>
        public GatewayCloudConnection GatewayCloudConnection { get; set; } = new();

        [ValidateObject]
        public List<VideoSystemVM> VideoSystems { get; set; } = new();

        [ValidateObject]
        public OneButtonToPushConfig OneButtonToPushConfig { get; set; } = new();

        [ValidateObject]
        public CalendarSyncConfig CalendarSync { get; set; } = new();

        [ValidateObject]
        public ControlServiceConfig ControlService { get; set; } = new();

        [ValidateObject]
        public CiscoVideoSystemsConfig CiscoVideoSystems { get; set; } = new();

        [ValidateObject]
        public List<GoogleCalendarWithUserAccount> GoogleConnections { get; set; } = new();

        [ValidateObject]
        public List<EwsConnection> EwsConnections { get; set; } = new();

        [ValidateObject]
        public List<CiscoMeetingServerConnection> CiscoMeetingServerConnections { get; set; } = new();

        [ValidateObject]
        public List<VmrPoolViewModel> VmrPools { get; set; } = new();

        [ValidateObject]
        public List<EmailTemplate> EmailTemplates { get; set; } = new();

        [ValidateObject]
        public List<AdvancedconfigItem> AdvancedKeys { get; set; } = new();

        [ValidateObject]
        public NginxCertificateViewModel CertificateConfig { get; set; } = new();

        [ValidateObject]
        public TeamsCertificateConfig TeamsCertificateConfig { get; set; } = new();

        [ValidateObject]
        public NetworkProxyConfig NetworkProxy { get; set; } = new();

        [ValidateObject]
        public ConferenceSettings ConferenceSettings { get; set; } = new();

        [ValidateObject]
        public DialInConfig DialIn { get; set; } = new();

        /// <summary>
        /// ExternalAddress is a plain string, but it carries both ValidateObject and the input
        /// validation attribute. It defaults to empty rather than null.
        /// </summary>
        [ValidateObject]
        [StigInputValidation]
        public string ExternalAddress { get; set; } = string.Empty;
    }
}
