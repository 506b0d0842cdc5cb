using System.Net.Http.Headers;
using BlazorDownloadFile;
using Blazor.Analytics;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.CookiePolicy;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Toolbelt.Blazor.ViewTransition;
using Toolbelt.Blazor.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using DorviLia.ConfigV2.Components;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Helpers.CalendarProviders;
using DorviLia.ConfigV2.Helpers.WebexConnectionProvider;
using DorviLia.ConfigV2.Services;
using DorviLia.ConfigV2.Utils;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Certificates;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Connect.Theme;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Deployer.Configbot;
using DorviLia.Appliance.Core.Library.EndpointMacros;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.LogBundle;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Appliance.Core.Library.ThemePicker;
using DorviLia.BlazorComponentLibrary;
using DorviLia.BlazorComponentLibrary.Services;
using DorviLia.ConfigV2.ConfigurationSetup;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Services;
using DorviLia.Config.Library.Utils;
using DorviLia.ConfigV2.Factories;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.JobSystem;
using DorviLia.Core.Library;
using DorviLia.Appliance.Core.Library.Services;
using DorviLia.Config.Library;
using System.Runtime.Versioning;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Net;
using System.Text.Json;
using Microsoft.IdentityModel.Protocols;

namespace DorviLia.ConfigV2
{
    public class Program
    {
        /// <summary>
        /// startupHelper is disposed only when Main returns, after RunAsync ends, so it spans the
        /// whole life of the web host.
        /// </summary>
        public static async Task Main(string[] args)
        {
            //need the service helper for trace info to be setup
            //and we don't need file logging because the code doesn't
            //actually run
            using var startupHelper = new SynergyServicesStartupHelper(
                ProgramVersion.Version, args,
                initialValues: null,
                useTraceLogger: true,
                enableFileLogging: false);

            // Builder
            var builder = WebApplication.CreateBuilder(args).AddDorviLiaLogger(ProgramVersion.Version, null, true);//pass null so we log to the file rather than the gui

             // Add services to the DI container.
             builder.Services.AddRazorComponents()
                 .AddInteractiveServerComponents();

             // Pairs with MapControllers, without which no controller routes are added.
             builder.Services.AddControllers();


             builder.Services.AddTelerikBlazor();

             builder.Services.AddBlazorDownloadFile(ServiceLifetime.Scoped);


             builder.Services.AddViewTransition();


             builder.Services.AddInactivityLogout();
             builder.Services.AddScoped<IFlowbiteService, FlowbiteService>();

             //register these before downloader
             builder.Services.AddSingletonWithTrace<ThemeLogoAndColorCache>(); //singleton, it is global, don't really have a need for this to be singleton, because we use the themeinfo which is populated already.
             builder.Services.AddSingletonWithTrace<LogoAndColorDownloaderQueue>();

             builder.Services.AddSingletonWithTrace<IImageDownloader, ImageDownloader>();
             builder.Services.AddSingletonWithTrace<IGoogleSearchLogo, GoogleSearchLogo>(); //usings the themes.db for colors
             builder.Services.AddSingletonWithTrace<LogoAndColorDownloader>();//singleton, its only used to downlaod from the V1.  (its used by the v1 converter as well but only downloads)

             // In Blazor Server a scoped service lives for one circuit, so each browser tab keeps
             // its own preview state.
             builder.Services.AddScoped<PreviewStateService>(); //the information stored for the theme picker preview viewee

             builder.Services.AddSingletonWithTrace<GoConfig>();

             //register both impls for DI
             builder.Services.AddSingletonWithTrace<ISplashScreenCreator, SplashScreenCreator>();

             builder.Services.AddSingletonWithTrace<IDefaultSplashScreenHandler, DefaultSplashScreenHandler>();
             // Hosted services start in registration order. This one starts before
             // DeviceCertificatesStartupMigrationService, CertificateRenewService and
             // ConnectCdrPollingService.
             builder.Services.AddHostedService<DefaultSplashScreenEarlyCreationService>();

             
         
             builder.Services.AddSingletonWithTrace<IThemeManager, ThemeManagerConnectAPI>();
             builder.Services.AddSingletonWithTrace<IThemeStateService, ThemeStateService>();

             string googlekey = "G-XXXXXXXXXX";//The key for google analytics we use for all our code.
             builder.Services.AddGoogleAnalytics(googlekey);


             builder.Services.AddScoped<ConfigV2FeatureVisibilityService>();


             builder.Services.Configure<CookiePolicyOptions>(options =>
             {
                 // With consent checking on, cookies not marked essential are withheld until
                 // consent is given. The authentication handlers mark their own cookies essential,
                 // so sign-in still works.
                 options.CheckConsentNeeded = context => true;
                 // None is the lowest level, so the cookie policy never raises a cookie's SameSite
                 // setting. The OIDC correlation and nonce cookies can then accompany the
                 // cross-site form_post.
                 options.MinimumSameSitePolicy = SameSiteMode.None;
             });

             builder.Services.AddAuthentication(options =>
                 {
                     // Preserve the original external scheme when using an auth cookie.  Instead of just issuing a new
                     // local scheme, we have to use the one from the request because we need cookie payloads to match.
                     options.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                     // Only challenges go to OpenID Connect. An unauthenticated request to a
                     // protected component is redirected to Google, while authenticate, sign-in
                     // and sign-out default to the cookie scheme.
                     options.DefaultChallengeScheme = OpenIdConnectDefaults.AuthenticationScheme;
                 })
                 .AddCookie(options =>
                 {
                     // Allows the application to use its own cookie payloads rather than directly utilizing a cookie
                     // issued from the OpenIdConnect middleware, see https://developer.okta.com/blog/2019/10/07/dotnet-core-tips-tricks-authentication-authorization#additional-considerations
                     options.EventsType = typeof(ExternalUrlOpenIdConnectCookieAuthenticationEvents);
                 })
                 .AddOpenIdConnect(options =>
                 {
                     options.ResponseType = OpenIdConnectResponseType.Code;
                     options.DisableTelemetry = true;
                     // With the code flow and PKCE, the authorization code is redeemed at the
                     // token endpoint together with the code_verifier the handler generated.
                     options.UsePkce = true; // Use code_challenge and code_challenge_method parameters
                     // With form_post the provider returns to CallbackPath as a cross-site POST.
                     // The correlation and nonce cookies must travel with that POST for the
                     // callback to validate.
                     options.ResponseMode = OpenIdConnectResponseMode.FormPost; // Response mode of the OpenIdConnect authentication response from the STS.
                     // Keeping tokens out of the authentication properties also keeps the auth
                     // cookie smaller.
                     options.SaveTokens = false; // this saves state in the cookie afte signin of the values {id_token, access_token}; sometimes it might be useful for that, but not here

                     options.MetadataAddress =
                         ".well-known/openid-configuration"; // Used to do a soft inialization of the openidconnect provider

                     options.Events = new OpenIdConnectEvents
                     {
                         OnTokenResponseReceived = context =>
                         {
                             // This handler only logs. It returns a completed task in every
                             // branch, so token processing continues whether or not an id_token
                             // arrived.
                             if (context?.TokenEndpointResponse is not null)
                             {
                                 string tokenText = context.TokenEndpointResponse.IdToken;

                                 if (string.IsNullOrWhiteSpace(tokenText))
                                 {
                                     DeferredLogger.JalviviaWarning<Program>("not able to read expected claims.  enable PII logging to see them.");
                                 }
                             }
                             else
                             {
                                 DeferredLogger.JalviviaWarning<Program>("we are ignoring this token response message because the token endpoint response was null");
                             }
            
                             return Task.CompletedTask;
                         },

                         OnTokenValidated = async context =>
                         {
                             // Read outside the try so that both the rejection warning and the
                             // catch block can still name the account.
                             var emailAdress =
                                 context.Principal?.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Email)?.Value;
                             
                             try
                             {
                                 // Keycloak grants ConfigAdmin as a role of this client (resource_access); the mapper
                                 // adds it as the role claim that the ConfigAccess policy requires. A user without it
                                 // signs in and gets the access-denied page.
                                 await KeycloakTokenHelper.AddRolesClaim(context);
                             }
                             catch (Exception ex)
                             {
                                 DeferredLogger.JalviviaWarning<Program>($"issue with determining type of access for {emailAdress}: {ex.Message}");
                                 context.Fail("not able to determine access to this resource");
                             }
                         }
                     };
                 });


             // Configuring OpenIdConnectOptions with instance of service that requires dependancy injection
             builder.Services
                 .AddOptions<CookieAuthenticationOptions>(CookieAuthenticationDefaults.AuthenticationScheme)
                 .Configure<ExternalUrlSettings>((options, urlOverride) =>
                 {
                     // Set cookie path to the suffix of the override
                     options.Cookie.Path = urlOverride.AuthCookiePath;
                 });

             // These named-options Configure calls are registered after the ones inside AddCookie
             // and AddOpenIdConnect. Options actions run in registration order, so values set here
             // replace any set inline. ExternalUrlSettings is taken from DI when the options are
             // first built.
             builder.Services.AddOptions<OpenIdConnectOptions>(OpenIdConnectDefaults.AuthenticationScheme)
                 .Configure<ExternalUrlSettings>((options, urlOverride) =>
                 {
                     // Answers completely what url/port the remote endpoint (aka Google) issued the authentication request; as apposed to the requesting endpoint (aka localhost:1441), which is likely blind to the issuer URL.
                     options.Authority = urlOverride.OpenIdConnectAuthority;
                     // The metadata address set above is relative to the authority.
                     options.MetadataAddress = $"{urlOverride.OpenIdConnectAuthority?.TrimEnd('/')}/{options.MetadataAddress}";
                     options.ClientId = urlOverride.OpenIdConnectClientId;
                     options.ClientSecret = urlOverride.OpenIdConnectClientSecret;

                     // Default path for doing url-returns 
                     options.CallbackPath = urlOverride.OpenIdConnectCallbackPath;

                     // Used only when a sign-out call gives no RedirectUri of its own. /logout
                     // passes AuthCookiePath instead.
                     options.SignedOutRedirectUri = urlOverride.AuthCookiePath;
                 });

             builder.Services.AddAuthorizationBuilder()
                 .AddPolicy("ConfigAccess", ConfigAccessPolicy.Configure);

             builder.Services.AddAuthorizationCore();

             builder.Services.AddCascadingAuthenticationState();


             // Add DB connection singleton
             builder.Services.AddSingletonWithTrace<IDbConnectionFactory, BootstrapDbConnectionFactory>();
             // Read once at startup and registered as an instance, so every consumer shares this
             // object for the life of the process.
             BootstrapPersistentData decryptedSecureData = StaticConfigurations.GetDecryptedSystemBootstrap;
             builder.Services.AddSingleton(decryptedSecureData);

             // Registered as an instance, so every IVersionInfo consumer gets
             // ProgramVersion.Version itself.
             builder.Services.AddSingleton<IVersionInfo>(ProgramVersion.Version); //interface is used elsewhere in code. And if we don't do this we just don't log it. 

             
             builder.Services.AddSingletonWithTrace<ILicenseReader, LicenseReader>();
             //has both readers and a writer
             builder.Services.AddSingletonWithTrace<LicenseRepository>();

             builder.Services.AddSingletonWithTrace<IGatsbyWrapper, GatsbyWrapper>();
             builder.Services.AddSingletonWithTrace<LicenseDownloader>(); //only used by license manager page
             builder.Services.AddSingletonWithTrace<IGatsbyLicenseService,
                 GatsbyLicenseService>(); //this actually downloads the licenses and gets them into the sql table.

             // Register API key services
             builder.Services.AddSingletonWithTrace<ILicenseApiKeyStore,
                 ConfigDbLicenseApiKeyStore>(); //This looks for the saved API key  in configdb
             builder.Services.AddSingletonWithTrace<ILicenseApiKeyValidator, GatsbyLicenseApiKeyValidator>();
             builder.Services.AddSingletonWithTrace<ILicenseApiKeyService, LicenseApiKeyService>();


             builder.Services.AddSingletonWithTrace<IWebexConnectionFactory, WebexConnectionFactory>();


             builder.Services.AddSingletonWithTrace<IEndpointConfigInformation, EndpointConfigInformationNoConfig>();
             //was in v1.
             builder.Services.AddSingletonWithTrace<EmailService>();

             builder.Services.AddSingletonWithTrace<AppConfigHelper>();

             builder.Services.AddSingletonWithTrace<CalendarListFetcher>();

             // Makes IHttpClientFactory available to the services registered here.
             builder.Services.AddHttpClient();

         
             builder.Services.AddSingletonWithTrace<IDbHandlerConfigV1, DbHandler>();
             builder.Services.AddSingletonWithTrace<IConfigurationV1ToV2Converter, ConfigurationV1ToV2Converter>();
             builder.Services.AddSingletonWithTrace<IConfigurationV2ToV1Converter, ConfigurationV2ToV1Converter>();

             builder.Services.AddSingletonWithTrace<IVideoSystemDeviceCertificatesRepo, VideoSystemDeviceCertificatesRepo>();

             builder.Services.AddScoped<IGridStorage, GridStorageBrowser>();

             builder.Services.AddSingleton<PureCloudOBTPMacro>();

             builder.Services.AddSingleton<IJavaScriptObfuscator, JavaScriptObfuscator>();

             //for config 2.0 AMT
             //the connectbundle macro things
             builder.Services.AddSingleton<IMacroBundler, MacroBundler>();
         
             builder.Services.AddSingletonWithTrace<InputValidationHelper>();

             //used for the status page update macros that run async
             builder.Services.AddSingletonWithTrace<IJobManager, JobManager>();

             builder.Services.AddSingletonWithTrace<IUpgradeSuiteContainerService, UpgradeSuiteContainerService>();
             builder.Services.AddSingletonWithTrace<SoftwareUpgradeService>();
             builder.Services.AddSingleton<IDashboardMetricsRepository, DashboardMetricsRepository>();

             //poll the sql database for endpoint status update macro info. Once that is done we can use status tiles to give feedback on button push status
             // singleton because it counts the number of times something is queued 
             builder.Services.AddSingleton<StatusDataManager>();
             builder.Services.AddSingleton<IEndpointStatusRepository, EndpointStatusRepository>();

             //cache the resullts of dashboard calls for 25 seconds so you don't spam create them
             builder.Services.AddScoped<DashboardDataCache>();
             builder.Services.AddSingleton<ErrorSeverityClassifier>();

             builder.Services.AddSingleton<IConfigReader, ConfigReader>();

             builder.Services.AddSingleton<ExternalUrlSettingsResolver>();
             builder.Services.AddSingleton<ExternalUrlOpenIdConnectCookieAuthenticationEvents>();
             // The factory runs only once, on first resolution, and every later consumer gets the
             // same ExternalUrlSettings.
             builder.Services.AddSingleton<ExternalUrlSettings>(serviceProvider
                 => serviceProvider.GetRequiredService<ExternalUrlSettingsResolver>().Resolve());

             builder.Services.AddSingleton<ILogBundler, LogBundlerNew>();

             //has both readers and a writer
             builder.Services.AddSingleton<IConfigSetupRepository, ConfigSetupRepository>();

             builder.Services.AddScoped<ICalendarProviderFactory, CalendarProviderFactory>();

             builder.Services.AddSingleton<ILobbyCertificateRepo, LobbyCertificateRepo>();

             //used to fish for supported versions
             builder.Services.AddSingleton<ISuiteCloudHelper, SuiteCloudHelper>();

             // Registered as an instance, so all consumers share TimeProvider.System.
             builder.Services.AddSingleton<TimeProvider>(TimeProvider.System);

             builder.Services.AddSingleton<ReportsCdrRepository>();

             builder.Services.AddSingletonWithTrace<IConfigV2WebProxyFactory, ConfigV2WebProxyFactory>();
             builder.Services.AddSingletonWithTrace<IGraphClientFactory, GraphClientFactory>();

             builder.Services.AddSingletonWithTrace<IGraphConnectionTestHelper, GraphConnectionTestHelper>();
             builder.Services.AddSingletonWithTrace<IGoogleConnectionTestHelper, GoogleConnectionTestHelper>();
             builder.Services.AddSingletonWithTrace<IEWSConnectionTestHelper, EWSConnectionTestHelper>();
             builder.Services.AddSingletonWithTrace<GoogleRefreshTokenFetcher>();
            
             builder.Services.AddSingleton<GoogleOAuthStateStore>();
             builder.Services.AddSingletonWithTrace<IConnectApiClientFactory,
                 ConnectApiClientFactory>();
             
             builder.Services.AddSingletonWithTrace<INetworkProxyTestService, NetworkProxyTestService>();

             builder.Services.AddSynergyCredentialsManager();

             builder.Services.AddSingletonWithTrace<IConnectDevicesSaver, ConnectDevicesSaver>();

             builder.Services.AddSingletonWithTrace<IConnectDataTablesCleaner,
                 ConnectDataTablesCleaner>(); //a way to clear all the connect tables out without dropping and re-creating everything. 

             builder.Services.AddSingleton<CertificateLoader>(); //reads the certificates maybe from database?

             builder.Services.AddSingleton<CertificateGenerator>();

             builder.Services.AddSingletonWithTrace<ConfigValidator>();
             builder.Services.AddTransient<LoggingHttpRequestHandler>();

             builder.Services
                 .AddHostedService<
                     LogoAndColorDownloadingService>(); //this is a queue populated by downloadheaderimage which is the theme picker things and occasional connect index sitting on top of configuriation set up

             builder.Services.AddScoped<ConfigNotificationService>();
             builder.Services.AddScoped<IConfigV2RepoService, ConfigV2RepoService>();

             builder.Services.AddSingletonWithTrace<PemCertificateLoader>();

             builder.Services.AddScoped<ICertificateBackendService, CertificateBackendService>();
             builder.Services.AddHostedService<DeviceCertificatesStartupMigrationService>();//registered after the default splash creator, this loads up the certificates grid in config!
             builder.Services.AddHostedService<CertificateRenewService>(); //started up here but will wait 5 min to clear out the screen so the workers don't do work at startup
             builder.Services.AddHostedService<ConnectCdrPollingService>();
             //It was hanging for minutes with multiple users and long examples in the logs
             builder.WebHost.ConfigureKestrel(options =>
             {
                 // 48 * 1024 = 49,152 bytes, up from Kestrel's 32 KB default. Requests whose
                 // headers exceed it are rejected with 431.
                 options.Limits.MaxRequestHeadersTotalSize = 48 * 1024; // 48 KB
             });

             builder.Services.AddScoped<ICalendarGroupFetcher, GraphCalendarGroupFetcher>();
             builder.Services.AddScoped<GraphCalendarGroupPagable>();

             builder.Services.Configure<HubOptions>(options =>
             {
                 // 1024 * 1024 = 1,048,576 bytes per incoming hub message, up from the 32 KB
                 // default. This also covers the Blazor Server circuit. A larger message closes
                 // the connection.
                 options.MaximumReceiveMessageSize = 1024 * 1024; // 1 MB
             });

             //now do the build
             var app = builder.JalviViaBuild();

             // Resolved once here so the rewrite middleware and the /logout endpoint share one
             // instance. The first request for the singleton runs
             // ExternalUrlSettingsResolver.Resolve, so a failure there stops startup at this line
             // rather than on a later request.
             ExternalUrlSettings externalUrlSettings = app.Services.GetRequiredService<ExternalUrlSettings>();

             // Handle central hosted TLS where the outside url is https, but the cookie and redirects are expected at the inner http
             async Task UpdateRequestToExplicitExternalUrl(HttpContext context, Func<Task> next)
             {
                 // Every request is rewritten to https and to the host and port of SuiteUri before
                 // anything later runs. The OIDC redirect_uri, the sign-out redirect and the
                 // cookies are then built against the external address, not the inner http one the
                 // request reached.
                 context.Request.Scheme = "https";
                 context.Request.Host = HostString.FromUriComponent(externalUrlSettings.SuiteUri);
                 await next();
             }

             // Configure the HTTP request pipeline.
             if (!app.Environment.IsDevelopment())
             {
                 // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
                 app.UseExceptionHandler("/Error", createScopeForErrors: true);
            
                 app.UseHsts();
             }

             // Cannot be abstracted because the middleware closure needs to write ahead of use to create WebApplication.Use
             app.Use(UpdateRequestToExplicitExternalUrl);

             // A path base is only added when SuiteUri has a path below the root. UsePathBase
             // moves a matching prefix from Path to PathBase, and requests without that prefix
             // pass through unchanged.
             if (externalUrlSettings.SuiteUri.AbsolutePath != "/")
             {
                 app.UsePathBase(externalUrlSettings.SuiteUri.AbsolutePath);
             }
             
             // No authorization requirement is attached, so /logout is reachable without signing
             // in. The local cookie is cleared first, then the OIDC sign-out writes the redirect
             // response.
             app.MapGet("/logout", async context =>
             {
                 await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                 await context.SignOutAsync(OpenIdConnectDefaults.AuthenticationScheme, new AuthenticationProperties
                 {
                     // Think this might work if you are running multiple servers in the same domain. But 
                     // I don't have two servers so it might set me up for a redirect loop.
                     RedirectUri = externalUrlSettings.AuthCookiePath
                 });
             });

             app.UseSynergyShutdownFix();
            
             app.UseHttpsRedirection(); 

             app.UseCookiePolicy();

             app.UseAuthentication();
            
             // The explicit UseRouting is where endpoints such as /logout are matched, after the
             // rewrite, path base and authentication middleware.
             app.UseRouting();
            
             // Must come after UseRouting so the endpoint, and its authorization metadata, is
             // already selected when policies such as ConfigAccess are evaluated.
             app.UseAuthorization();

             app.MapStaticAssets();
             
             // Placed after authentication and authorization, so antiforgery validation sees the
             // signed-in user.
             app.UseAntiforgery();
            
             app.MapControllers();

             app.MapRazorComponents<App>()
                 .AddInteractiveServerRenderMode();

             // Blocks until the host shuts down.
             await app.RunAsync();
        }
        
        private static void AddAuthorizationPolicyThatAllowsEveryone(WebApplicationBuilder builder)
        {
            DeferredLogger.JalviviaWarning<Program>("Using development authorization policy; ** WILL ALLOW ALL REQUESTS **");

            builder.Services.AddAuthorizationBuilder()
                .AddPolicy("ConfigAccess", policy =>
                {
                    policy.RequireAssertion(_ => true);
                });
        }
    }
}
