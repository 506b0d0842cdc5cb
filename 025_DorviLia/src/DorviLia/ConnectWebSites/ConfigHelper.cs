/*
 * Builds the service's GoConfig from the supplied IConfiguration and environment variables, and
 * stops startup with an exception when no RabbitMQ credentials can be found. Most keys go through
 * GetValueFromConfigurationOrEnvironment, where the configuration value wins and the environment
 * variable is the fallback. The optional URL, domain and banner settings are read from the
 * environment only. Each of them replaces the GoConfig value only when it is not null or
 * whitespace. The Azure AD credentials must be assigned before SetMicrosoftCloudEnvironment runs,
 * because that method writes the instance URL into them.
 */
using System.Security.Authentication;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites;

public static class ConfigHelper
{
	public static GoConfig GetConfig(IConfiguration? configuration, bool testRabbitConnection = true)
	{
		var goConfig = new GoConfig();

		var rabbitMqCredentials = RabbitMqCredentialsHelper.RabbitMqCredentialsFromBuilderConfigurationOrEnvironment(configuration);
		// The credentials are printed before throwing, so the cause of the failed startup shows up
		// in the output.
		if (rabbitMqCredentials == null)
		{
			RabbitMqCredentialsHelper.PrintRabbitMqCredentialsFromEnvironmentVariables();
			throw new Exception("RabbitMqCredentials not found");
		}

		// COMPONENT_TEST defaults to false when it is unset.
		goConfig.IsComponentTestMode = EnvironmentVariable.GetBool("COMPONENT_TEST", false);
		goConfig.RabbitMqCredentials = rabbitMqCredentials;
		goConfig.AuthorizedDomains = GetAuthorizedDomains(configuration);

		//Configurations for the QUICK_CONNECT_MODE
		goConfig.AzureAdCredentials = GetAzureAdCredentialsFromEnvironmentVariables(configuration);

		// This must run after AzureAdCredentials is assigned, because it writes InstanceURL
		// through a non-null assertion.
		SetMicrosoftCloudEnvironment(configuration, goConfig);

		var qcAddress = Environment.GetEnvironmentVariable("QUICK_CONNECT_ADDRESS");
		if (!string.IsNullOrWhiteSpace(qcAddress)) { goConfig.QuickConnectAddress = qcAddress; }

		var sipDomain = Environment.GetEnvironmentVariable("SIP_DOMAIN");
		if (!string.IsNullOrWhiteSpace(sipDomain)) { goConfig.SipDomain = sipDomain; }

		var bannerText = Environment.GetEnvironmentVariable("CUSTOM_BANNER_TEXT");
		// Trim removes every leading and trailing double or single quote, so the value "'Welcome'"
		// is stored as Welcome.
		if (!string.IsNullOrWhiteSpace(bannerText)) { goConfig.CustomBannerText = bannerText.Trim('"', '\''); }

		var staticTeamsMeetingUrl = Environment.GetEnvironmentVariable(ConfigurationEnvironmentvariablename.STATIC_TEAMS_MEETING_URL);
		if (!string.IsNullOrWhiteSpace(staticTeamsMeetingUrl)) { goConfig.StaticTeamsMeetingUrl = staticTeamsMeetingUrl; }

		var staticZoomMeetingUrl = Environment.GetEnvironmentVariable(ConfigurationEnvironmentvariablename.STATIC_ZOOM_MEETING_URL);
		if (!string.IsNullOrWhiteSpace(staticZoomMeetingUrl)) { goConfig.StaticZoomMeetingUrl = staticZoomMeetingUrl; }

		var staticGoogleMeetsMeetingUrl = Environment.GetEnvironmentVariable(ConfigurationEnvironmentvariablename.STATIC_GOOGLEMEETS_MEETING_URL);
		if (!string.IsNullOrWhiteSpace(staticGoogleMeetsMeetingUrl)) { goConfig.StaticGoogleMeetsMeetingUrl = staticGoogleMeetsMeetingUrl; }

		return goConfig;
	}

	private static void SetMicrosoftCloudEnvironment(IConfiguration? configuration, GoConfig goConfig)
	{
		// A missing key becomes an empty string, which falls through to the default GRAPH branch.
		var cloudEnvironment = GetValueFromConfigurationOrEnvironment(configuration, "GO_CLOUD_ENVIRONMENT") ?? string.Empty;

		// The match is exact and case-sensitive, so "us_gov_l4_graph" also falls through to the
		// default GRAPH endpoints.
		if ("US_GOV_L4_GRAPH" == cloudEnvironment)
		{
			goConfig.AzureAdCredentials!.InstanceURL = GraphUrlConfigs.US_GOV_L4_GRAPH.AuthUrl;
			goConfig.GraphApiDetails.BaseUrl = GraphUrlConfigs.US_GOV_L4_GRAPH.ApiUrl + "/v1.0";
		}
		else if ("US_GOV_L5_DOD_GRAPH" == cloudEnvironment)
		{
			goConfig.AzureAdCredentials!.InstanceURL = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.AuthUrl;
			goConfig.GraphApiDetails.BaseUrl = GraphUrlConfigs.US_GOV_L5_DOD_GRAPH.ApiUrl + "/v1.0";
		}
		else
		{
			//Default is regular GRAPH
			goConfig.AzureAdCredentials!.InstanceURL = GraphUrlConfigs.GRAPH.AuthUrl;
			goConfig.GraphApiDetails.BaseUrl = GraphUrlConfigs.GRAPH.ApiUrl + "/v1.0";
		}
	}

	private static List<string> GetAuthorizedDomains(IConfiguration? configuration)
	{
		var authorizedDomains = GetValueFromConfigurationOrEnvironment(configuration, ConfigurationEnvironmentvariablename.QUICK_CONNECT_AUTHORIZED_DOMAINS);
		// Entries are neither trimmed nor filtered, so "a.com, b.com" yields "a.com" and " b.com",
		// and "a,,b" yields an empty entry. A null or empty value yields an empty list.
		return string.IsNullOrEmpty(authorizedDomains) ? [] : authorizedDomains.Split(',').ToList();
	}

	private static AzureAdCredentials GetAzureAdCredentialsFromEnvironmentVariables(IConfiguration? configuration)
	{
		// Either value stays null when neither configuration nor the environment has it.
		var credentials = new AzureAdCredentials
		{
			ClientId = GetValueFromConfigurationOrEnvironment(configuration, "AZURE_AD_CLIENT_ID"),
			ClientSecret = GetValueFromConfigurationOrEnvironment(configuration, "AZURE_AD_CLIENT_SECRET")
		};

		return credentials;
	}

	private static string? GetValueFromConfigurationOrEnvironment(IConfiguration? configuration, string key)
	{
		var value = configuration?.GetValue<string?>(key);
		// A null configuration, or a missing or whitespace value in it, falls back to the
		// environment variable, which may itself be null.
		if (string.IsNullOrWhiteSpace(value))
		{
			//try to get the value from the environment
			value = Environment.GetEnvironmentVariable(key);
		}
		return value;
	}
}
