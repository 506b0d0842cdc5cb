/*
 * Holds the advanced config ids as string constants, grouped by section, so callers use a
 * compile-time name instead of retyping a string. Each nested class is one section. Each value is
 * the section name, a dot and the key name, all lowercase: Analyze.MeetingRefreshMinutes is
 * 'analyze.meetingrefreshminutes'. Because these are const, other assemblies copy the values in at
 * build time, so changing a value needs those callers rebuilt. Changing a value also changes which
 * stored config item the key matches.
 */
namespace DorviLia.Appliance.Core.Library.Config
{
    /// <summary>
    /// Ids of the advanced config keys (AdvancedconfigItem.Id): "section.name" in lowercase, since
    /// callers compare them with the lowercased id.
    /// </summary>
    public static class AdvancedConfigNameHelper
    {
        public static class Analyze
        {
            public const string MeetingRefreshMinutes = "analyze.meetingrefreshminutes";
        }
        /// <summary>
        /// Control and Join both define ProfilerOn and SqlProfilerOn. Only the section prefix tells
        /// 'control.profileron' from 'join.profileron', so always qualify these with the class
        /// name.
        /// </summary>
        public static class Control
        {
            public const string ProfilerOn = "control.profileron";
            public const string SqlProfilerOn = "control.sqlprofileron";
        }
        /// <summary>
        /// The C# name starts lowercase here, unlike most constants. The id is lowercase either
        /// way, so only the C# name differs.
        /// </summary>
        public static class Coremeetingtype
        {
            public const string prioritizeCustomerRules = "coremeetingtype.prioritizecustomerrules";
        }
        /// <summary>
        /// Names in this section mix upper- and lowercase first letters. The ids follow the same
        /// lowercase pattern regardless.
        /// </summary>
        public static class EventCollector
        {
            public const string CiscoHttpFeedbackSlot = "eventcollector.ciscohttpfeedbackslot";
            public const string JanitorInterval = "eventcollector.janitorinterval";
            public const string disableDeleteRawData = "eventcollector.disabledeleterawdata";
            public const string keepRawDataMinutes = "eventcollector.keeprawdataminutes";
            public const string runDBCleaning = "eventcollector.rundbcleaning";
        }
        public static class FeatureMacros
        {
            public const string CiscoAutoDialMinutesBefore = "featuremacros.ciscoautodialminutesbefore";
        }
        /// <summary>
        /// Sorted by name in ordinal order, where uppercase sorts before lowercase:
        /// CVICrossTenantDomain comes before CalendarSubscriptionFallbackPollIntervalMinutes
        /// because 'V' sorts before 'a'. Keeping that order makes a new key easy to place and a
        /// duplicate easy to spot.
        /// </summary>
        public static class Join
        {
            public const string ArchiveMeetingsDelayMinutes = "join.archivemeetingsdelayminutes";
            public const string CVICrossTenantDomain = "join.cvicrosstenantdomain";
            public const string CalendarSubscriptionFallbackPollIntervalMinutes = "join.calendarsubscriptionfallbackpollintervalminutes";
            public const string CalendarSubscriptionsDurationMinutes = "join.calendarsubscriptionsdurationminutes";
            public const string DataRetentionDays = "join.dataretentiondays";
            public const string DelayNotAcceptedMeetingsProcessingSeconds = "join.delaynotacceptedmeetingsprocessingseconds";
            public const string DisableOrganizerCalendarBlockList = "join.disableorganizercalendarblocklist";
            public const string DisablePutXmlWebexDirect = "join.disableputxmlwebexdirect";
            /// <summary>
            /// The underscore stays in the id: 'join.donotusepapicreatev2_1'.
            /// </summary>
            public const string DoNotUsePapiCreateV2_1 = "join.donotusepapicreatev2_1";
            public const string EWSOauthClientId = "join.ewsoauthclientid";
            public const string EWSOauthClientSecret = "join.ewsoauthclientsecret";
            public const string EWSOauthTenantId = "join.ewsoauthtenantid";
            public const string EmailTemplateCulture = "join.emailtemplateculture";
            public const string EmailTemplateTimezone = "join.emailtemplatetimezone";
            public const string EnablePolyTokenInsert = "join.enablepolytokeninsert";
            public const string GatewayProvisioningIntervalSeconds = "join.gatewayprovisioningintervalseconds";
            public const string GoogleCalendarBatchSize = "join.googlecalendarbatchsize";
            public const string GoogleCalendarPageSize = "join.googlecalendarpagesize";
            public const string GraphApiBatchSize = "join.graphapibatchsize";
            public const string GraphApiEndpoint = "join.graphapiendpoint";
            public const string GraphApiLogUrls = "join.graphapilogurls";
            public const string GraphApiMaxConcurrentBatches = "join.graphapimaxconcurrentbatches";
            public const string GraphApiUseExperimentalTrackChangesHeaderAndExit = "join.graphapiuseexperimentaltrackchangesheaderandexit";
            public const string GraphAuthEndpoint = "join.graphauthendpoint";
            public const string GraphMaxMeetingUpdateQueue = "join.graphmaxmeetingupdatequeue";
            public const string IgnoreSyncGen = "join.ignoresyncgen";
            public const string MeetingSyncFastProcessing = "join.meetingsyncfastprocessing";
            public const string MeetingSyncMinimumDurationSeconds = "join.meetingsyncminimumdurationseconds";
            public const string ObtpEmulate = "join.obtpemulate";
            public const string ObtpEmulatorUrl = "join.obtpemulatorurl";
            public const string ObtpThreadIntervalSeconds = "join.obtpthreadintervalseconds";
            public const string ObtpThreads = "join.obtpthreads";
            public const string ObtpVerifyInBufferOn = "join.obtpverifyinbufferon";
            public const string ObtpVerifyThreadIntervalSeconds = "join.obtpverifythreadintervalseconds";
            public const string OneTimeVmrResourceAccountVmrPoolId = "join.onetimevmrresourceaccountvmrpoolid";
            public const string PauseEndpointStatusChecker = "join.pauseendpointstatuschecker";
            public const string ProfilerMeetingFoundTime = "join.profilermeetingfoundtime";
            public const string ProfilerOn = "join.profileron";
            public const string SipB2BUserAgentDomain = "join.sipb2buseragentdomain";
            public const string SqlProfilerOn = "join.sqlprofileron";
            public const string StatusCheckerThreads = "join.statuscheckerthreads";
            public const string UseCalendarSubscriptions = "join.usecalendarsubscriptions";
            public const string UseConnectWithZoom = "join.useconnectwithzoom";
            public const string VideosystemHttpTimeoutMilliseconds = "join.videosystemhttptimeoutmilliseconds";
        }
        /// <summary>
        /// The section id is the class name lowercased, 'lorravo'.
        /// </summary>
        public static class LorraVo
        {
            public const string TurnOffEndpointsDiagnosticsExpression = "lorravo.turnoffendpointsdiagnosticsexpression";
        }
        /// <summary>
        /// The C# names in this section repeat 'Suite' as a prefix but the ids do not:
        /// SuiteDebugAlwaysOn maps to 'suite.debugalwayson'.
        /// </summary>
        public static class Suite
        {
            public const string SuiteDebugAlwaysOn = "suite.debugalwayson";
            public const string SuiteDebugOffAfterMinutes = "suite.debugoffafterminutes";
            public const string SuiteMessageBar = "suite.messagebar";
            /// <summary>
            /// The only id with more than one dot, so it must be matched exactly as written, not
            /// rebuilt from a section and a single name.
            /// </summary>
            public const string SuiteNginxRateLimitPerSecond = "suite.nginxratelimit.per.second";
            /// <summary>
            /// Underscores stay in the id: 'suite.nginxtls1_2_off'.
            /// </summary>
            public const string SuiteNginxTls1_2_Off = "suite.nginxtls1_2_off";
            public const string SuiteOfflineLicense = "suite.offlinelicense";
        }
    }
}
