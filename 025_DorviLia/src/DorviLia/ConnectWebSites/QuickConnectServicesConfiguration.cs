/*
 * Registers the Quick Connect web site's services in one call. The UI components, pages,
 * controllers, memory cache and authorization are added in both modes, as are the shared
 * singletons at the end. Component test mode replaces Azure AD sign-in with a fixed test scheme.
 * It also leaves out the Graph client, the calendar fetcher, the picture services and the three
 * hosted workers, so nothing that depends on them can be resolved in that mode.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using Microsoft.Kiota.Abstractions.Authentication;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails;
using DorviLia.ConnectWebSites.ComponentTestMode;
using DorviLia.ConnectWebSites.Helpers;
using DorviLia.ConnectWebSites.Models;
using DorviLia.ConnectWebSites.Publishers;
using DorviLia.ConnectWebSites.Services;
using DorviLia.FC.Library.Models;

namespace DorviLia.ConnectWebSites;

/// <summary>
/// The services of the full Quick Connect mode: sign-in against Azure AD, the signed-in user's
/// calendar through Microsoft Graph, the publishers and the workers that answer the room system.
/// </summary>
public static class QuickConnectServicesConfiguration
{
	public static void SetupQuickConnectServices(IServiceCollection services, GoConfig config, bool isComponentTestMode)
	{
		services.AddRazorComponents().AddInteractiveServerComponents().AddMicrosoftIdentityConsentHandler();
		services.AddRazorPages();
		services.AddControllers();
		services.AddCascadingAuthenticationState();
		services.AddMemoryCache();

		if (isComponentTestMode)
		{
			// Every request is signed in as the test user.
			services.AddAuthentication("Test").AddScheme<AuthenticationSchemeOptions, TestAuthHandler>("Test", null);
		}
		else
		{
			// OpenID Connect is the default scheme. Token acquisition for the Graph scopes, with
			// in-memory caches, lets ITokenAcquisition later fetch the signed-in user's token for
			// those scopes.
			services.AddAuthentication(OpenIdConnectDefaults.AuthenticationScheme)
				.AddMicrosoftIdentityWebApp(options =>
				{
					options.Instance = config.AzureAdCredentials.InstanceURL!;
					options.TenantId = config.AzureAdCredentials.TenantId;
					options.ClientId = config.AzureAdCredentials.ClientId;
					options.ClientSecret = config.AzureAdCredentials.ClientSecret;
					options.CallbackPath = config.AzureAdCredentials.CallbackPath;
				})
				.EnableTokenAcquisitionToCallDownstreamApi(config.GraphApiDetails.Scopes)
				.AddInMemoryTokenCaches();

			// The user's own token, for the Graph instance of the configured cloud.
			services.AddScoped(sp => new GraphServiceClient(
				new BaseBearerTokenAuthenticationProvider(new UserTokenProvider(sp.GetRequiredService<ITokenAcquisition>(), config.GraphApiDetails.Scopes)),
				config.GraphApiDetails.BaseUrl));
			// Scoped like the GraphServiceClient it consumes, so each scope uses the token of its
			// own user.
			services.AddScoped<IGraphCalendarMeetingsFetcher, DorviliaGraphMeetingsFetcher>();

			// These picture services and the hosted workers exist only outside test mode.
			services.AddSingleton<IPictureDbHandler, PictureDbHandler>();
			services.AddSingleton<IPictureCache, PictureCache>();
			services.AddHostedService<ProfilePictureCleaner>();
			services.AddHostedService<HeartbeatReceiverBackgroundService>();
			services.AddHostedService<ImageRequestWorker>();
		}
		// Added in both modes, after whichever authentication branch ran.
		services.AddAuthorization();

		// These singletons are registered in both modes and shared by every user of the site.
		services.AddSingleton<IMatchingEngine, ConnectMatchingEngine>();
		services.AddSingleton<SynergyMeetingInfoHelper>();
		services.AddSingleton<ICallStateNotifier, CallStateNotifier>();
		services.AddSingleton<ISplashScreenPublisher, SplashScreenPublisher>();
		services.AddSingleton<ICallJoinDetailsPublisher, CallJoinDetailsPublisher>();
		services.AddSingleton<IControlsPageQRPublisher, ControlsPageQRPublisher>();
		services.AddSingleton<ICallMeetingDetailPublisher, CallMeetingDetailPublisher>();
		services.AddSingleton<ICallHeartbeatPublisher, CallHeartbeatPublisher>();
	}

	/// <summary>
	/// Hands Graph the signed-in user's access token for the Graph scopes.
	/// </summary>
	private class UserTokenProvider(ITokenAcquisition tokenAcquisition, string[] scopes) : IAccessTokenProvider
	{
		public AllowedHostsValidator AllowedHostsValidator { get; } = new();

		/// <summary>
		/// Ignores the uri and the extra context, and always requests a token for the fixed scopes.
		/// Every Graph call therefore carries the signed-in user's token.
		/// </summary>
		public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object>? additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
		{
			return tokenAcquisition.GetAccessTokenForUserAsync(scopes);
		}
	}
}
