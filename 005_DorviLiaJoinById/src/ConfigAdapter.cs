/*
 * Builds the join-by-ID settings object from a configuration set. It picks the Microsoft Graph
 * calendar connection, resolves the Graph endpoint URLs, assembles the Graph credentials and
 * proxies, and reads the tuning values with their defaults. The parameterless GetConfig reads the
 * current configuration through the injected reader and passes it to the overload, which does all
 * the work. Both paths therefore give the same result for the same set.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.JoinById;

public class ConfigAdapter(IConfigReader configReader)
{
    private readonly IConfigReader _configReader = configReader;
    /// <summary>
    /// Startup entry point. ConfigChangeHandler calls the overload instead, passing the set it
    /// receives.
    /// </summary>
    public JoinByIdConfig GetConfig()
    {
        var configSet = _configReader.GetConfigDirect();
        return GetConfig(configSet);
    }
    public JoinByIdConfig GetConfig(ChangedConfigurationSet configSet)
    {
        var joinConfig = new JoinByIdConfig();
        var idAndNames = configSet.GetSingleConfiguration<List<DorviLia.Config.Library.Models.ViewModels.IdAndName>>(ConfigIds.CalendarGroups);
        var calendarConnections = configSet.GetSingleConfiguration<List<DorviLia.Config.Library.Models.ViewModels.CalendarConnectionTypeViewModel>>(ConfigIds.CalendarConnections);
        // Takes the first connection that is enabled, lists Microsoft Graph among its integrations
        // and has one of the three Graph connection types. This yields null when the list is
        // missing or nothing matches, and then the credential fields below are left null.
        var calendarConnection = calendarConnections?.Where(c => c.Enabled && c.ApiIntegration.Contains(APIIntegration.MicrosoftGraph) &&
            (c.ConnectionType == ConnectionType.GRAPH ||
            c.ConnectionType == ConnectionType.US_GOV_L4_GRAPH ||
            c.ConnectionType == ConnectionType.US_GOV_L5_DOD_GRAPH)).FirstOrDefault();

        // Called on the selected object before its Graph fields are copied into the options below,
        // and skipped when no connection matched.
        calendarConnection?.Decrypt();

        // Advanced settings can override the endpoints. Without them, the commercial Graph URLs
        // apply.
        var authUrl = configSet.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Join.GraphAuthEndpoint)?.Name ?? GraphUrlConfigs.GRAPH.AuthUrl;
        var apiUrl = configSet.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Join.GraphApiEndpoint)?.Name ?? GraphUrlConfigs.GRAPH.ApiUrl;

        // Government connection types replace both URLs even when an advanced override is set. For
        // example, with a US_GOV_L4_GRAPH connection and a custom auth endpoint, authUrl still
        // ends as the L4 URL.
        if (calendarConnection is not null && calendarConnection.ConnectionType is ConnectionType.US_GOV_L4_GRAPH)
        {
            authUrl = GraphUrlConfigs.US_GOV_L4_GRAPH.AuthUrl;
            apiUrl = GraphUrlConfigs.US_GOV_L4_GRAPH.ApiUrl;
        }
        else if (calendarConnection is not null && calendarConnection.ConnectionType is ConnectionType.US_GOV_L5_DOD_GRAPH)
        {
            authUrl = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.AuthUrl;
            apiUrl = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.ApiUrl;
        }

        var graphApiCredentials = new MicrosoftGraphApiClientOptions
        {
            ClientId = calendarConnection?.GraphClientId,
            TenantId = calendarConnection?.GraphTenantId,
            ClientSecret = calendarConnection?.GraphClientSecret,
            Proxy = DorviLia.Appliance.Core.Library.Config.WebProxyFactory.CreateWebProxyForCalendars(configSet),
            ApiUrl = apiUrl,
            AuthUrl = authUrl,
        };

        joinConfig.PapiProxy = DorviLia.Appliance.Core.Library.Config.WebProxyFactory.CreateWebProxyForProvisioning(configSet);
        joinConfig.GraphApiCredentials = graphApiCredentials;
        // Missing calendar groups give an empty list rather than null.
        joinConfig.CalendarGroupIds = idAndNames?.Select(x => x.Id).ToList() ?? [];

        // The second argument is the default passed to each lookup, for example 16 calendar sync
        // threads.
        joinConfig.CalendarSyncThreads = configSet.GetAdvancedValueInt("joinbyid.calendarsyncthreads", 16);
        joinConfig.CalendarSyncMaxBodySizeBytes = configSet.GetAdvancedValueInt("joinbyid.calendarsyncmaxbodysizebytes", 1048576);
        joinConfig.CalendarUpdateQueueMaxSize = configSet.GetAdvancedValueInt("joinbyid.calendarupdatequeuemaxsize", 10000);
        joinConfig.ProvisioningQueueMaxSize = configSet.GetAdvancedValueInt("joinbyid.provisioningqueuemaxsize", 10000);
        joinConfig.ProvisioningBatchIntervalMs = configSet.GetAdvancedValueInt("joinbyid.provisioningbatchintervalms", 1000);
        joinConfig.ProvisioningBatchSize = configSet.GetAdvancedValueInt("joinbyid.provisioningbatchsize", 100);
        joinConfig.CalendarSyncWindowSizeHours = configSet.GetAdvancedValueInt("joinbyid.calendarsyncwindowsizehours", 24);
        joinConfig.CalendarSyncWindowRefreshIntervalHours = configSet.GetAdvancedValueInt("joinbyid.calendarsyncwindowrefreshintervalhours", 12);
        joinConfig.DataRetentionDays = configSet.GetAdvancedValueInt("joinbyid.dataretentiondays", 7);
        joinConfig.DisableDashboard = configSet.GetAdvancedValueBool("joinbyid.disabledashboard", false);

        return joinConfig;
    }
}
