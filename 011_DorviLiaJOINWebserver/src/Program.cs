/*
 * Starts the web server. It first reads bootstrap settings and the stored configuration outside
 * dependency injection, so that listen address, port and feature flags are known before the host
 * is built. It then registers repositories, helpers, hosted services and a bounded notification
 * channel, and sets up controllers, authentication and authorization policies. Finally it builds
 * the request pipeline (path rewrite, routing, logging, SOAP-style error responses, session, auth)
 * and runs until shutdown.
 */
using System.Collections.Concurrent;
using System.Net.Mime;
using System.Threading.Channels;

using DorviLia.JOIN.Webserver;
using DorviLia.JOIN.Webserver.Auth;

using DorviLia.Core.Library.Log.ModernLog;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;

using DorviLia.JOIN.Webserver.Middleware;

using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library;
using DorviLia.Appliance.Core.Library;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.SMS.Library.Profiling;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.EWSEmulator;
using DorviLia.JOIN.Webserver.Services;

var startup = new SynergyServicesStartupHelper(ProgramVersion.Version, args);

// These objects are created by hand because configuration must be read before the container
// exists; the same instances are registered as singletons below so the container hands out these
// objects rather than new ones.
var bootstrapData = StaticConfigurations.GetDecryptedSystemBootstrap;
var bootstrapDbFactory = new BootstrapDbConnectionFactory(bootstrapData, DatabasetypeEnum.GraphControl); 
var configRepository = new ConfigRepository( bootstrapDbFactory );
var stigHelper = new StigHelper();
var suiteCloudHelper = new SuiteCloudHelper();
var configAdapter = new ConfigAdapter(stigHelper, suiteCloudHelper);

var builder = WebApplication.CreateBuilder(args).AddDorviLiaLogger(ProgramVersion.Version);


ApplicationSettings? appConfig;
// An override set on ConfigHelper wins outright; in that case no configuration is read from the
// database and no change handler is registered.
if (ConfigHelper.ApplicationSettingsOverride != null)
{
    appConfig = ConfigHelper.ApplicationSettingsOverride;
}
else
{
    appConfig = configAdapter.ConvertToApplicationSettings( configRepository.GetAll() );
    builder.Services.AddHostedService<ConfigChangeHandler>();
}

builder.Services.AddJoinWebServerConfiguration(appConfig);

builder.Services.AddSingleton<ConfigAdapter>( configAdapter);
builder.Services.AddSingleton<ConfigRepository>(configRepository);
builder.Services.AddSingleton<IDbConnectionFactory>(bootstrapDbFactory);
builder.Services.AddSingleton<IEndpointStatusRepository, EndpointStatusRepository>();

builder.Services.AddScoped<DialInUriResolver>();
builder.Services.AddScoped<DorviLia.SMS.Library.EWSEmulator.JOINConnection>();
builder.Services.AddScoped<ScheduledMeetingRepository>();
builder.Services.AddSingleton<EWSSOAPXMLBuilder>();
builder.Services.AddSingleton<UnbookRoomRepository>();
builder.Services.AddSingleton<ITemplateProvider, TemplateProvider>();
builder.Services.AddSingleton<ConfigRepository>();
builder.Services.AddSingleton<IMeetingMatcherQueryFactory, MeetingMatcherQueryFactoryGraph>();

builder.Services.AddSingleton<DBScriptTransformer>();

builder.Services.AddSingleton<CoreMeetingRepository>();

builder.Services.AddSingleton<IMiniProfiler, NullMiniProfiler>();
builder.Services.AddSingleton<IMeetingProfilers, NullMeetingProfilers>();

builder.Services.AddScoped<IConnectivityPreferenceChecker, ConnectivityPreferenceChecker>();
builder.Services.AddSingleton<IEndpointStatusManagerFactory, EndpointStatusManagerFactory>();
builder.Services.AddScoped<IVideoSystemCompatibilityChecker, VideoSystemCompatibilityChecker>();

builder.Services.AddSingleton<ILicenseReader, LicenseReader>();
builder.Services.AddSingleton<LicenseRepository>();
builder.Services.AddSingleton<IProvisionedGatewayRepository, ProvisionedGatewayRepository>();


builder.Services.AddSingleton(bootstrapData);
builder.Services.AddSingleton<IConfigReader, ConfigReader>();
builder.Services.AddSingleton<ISuiteCloudHelper>(suiteCloudHelper);
builder.Services.AddSingleton<StatusDataManager>();
builder.Services.AddSingleton<CalendarSubscriptionRepository>();
// One dictionary instance is shared by every class that asks the container for this exact type, so
// its contents are process-wide state.
builder.Services.AddSingleton<ConcurrentDictionary<string, CalendarSubscription>>();
builder.Services.AddSingleton<EndpointRepository>();
// Holds at most 10000 notifications; with Wait mode a full channel makes WriteAsync wait for
// space, while TryWrite returns false instead of dropping items. Many writers may post, but only
// one reader may consume.
builder.Services.AddSingleton(Channel.CreateBounded<GoogleCalendarNotification>(
    new BoundedChannelOptions(10000)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait
    }));
builder.Services.AddHostedService<CalendarSubscriptionService>();
builder.Services.AddHostedService<CalendarEventSaveService>();

builder.Services.AddRouting();
builder.Services.AddMvc();
builder.Services.AddControllers()
   .ConfigureApplicationPartManager(conf =>
    {
        // Removing the default providers means only DisableControllersWithConfig decides which
        // controllers exist, based on the emulator flag and the sensor tracking flag.
        conf.FeatureProviders.Clear();
        conf.FeatureProviders.Add(new DisableControllersWithConfig(appConfig.APIEWSEmulatorEnabled, !appConfig.DisableSensorTracking));
    })
   .AddXmlSerializerFormatters(); // Adds support for SOAP XML format

builder.Services.AddAuthentication(auth =>
{
    auth.DefaultScheme = "Basic";
    auth.AddScheme<BasicAuthenticationHandler>("Basic", "Basic");
});

builder.Services.AddAuthorizationBuilder()
    .AddPolicy("ews", x =>
    {
        // When basic auth is off, the policy holds only EmptyRequirement; the
        // EmptyRequirementHandler registered below must exist, because a requirement no handler
        // accepts makes authorization fail.
        if (appConfig.APIEWSEmulatorBasicAuthEnabled)
        {
            x.RequireAuthenticatedUser();
            x.RequireRole("Poly");
        }
        else
        {
            x.AddRequirements(new EmptyRequirement());
        }
    })
    .AddPolicy("macro", x =>
    {
        x.RequireAuthenticatedUser();
        x.RequireRole("Cisco");
    });

// Adds a default in-memory implementation of IDistributedCache, which the session middleware needs
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();

builder.Services.AddSingleton<IAuthorizationHandler, EmptyRequirementHandler>();
// Replaces the default result handler, so this class decides what a failed authorization returns.
builder.Services.AddSingleton<IAuthorizationMiddlewareResultHandler, Replace401With403AuthorizationResultHandler>();

var host = $"http://{appConfig.APIListeningAddress}:{appConfig.APIPort}";
builder.WebHost.UseUrls(host);
builder.WebHost.UseKestrel();

var app = builder.Build();

app.Services.GetRequiredService<ILogger<Program>>()
    .JalviviaInformation("Starting webserver on " + host);

// Internally rewrites a doubled slash to one, without a redirect. Because the first group is
// greedy, only the last "//" changes, so "a//b//c" becomes "a//b/c".
app.UseRewriter(new RewriteOptions().AddRewrite("(.*)//(.*)", "$1/$2", false));


app.UseRouting();
app.UseMiddleware<LogRequestsMiddleware>();
// Registered after routing and logging, so it catches exceptions from session, auth and
// controllers but not from the logging middleware itself.
app.UseExceptionHandler(error => error.Run(async context =>
{
    var exceptionDetails = context.Features.Get<IExceptionHandlerPathFeature>();
    // The exception middleware has already set status 500; other paths keep that status with an
    // empty body. Paths containing "/EWS/" get a SOAP fault, and an AccessViolationException
    // changes the status to 401.
    if (exceptionDetails?.Error != null && exceptionDetails.Path.Contains("/EWS/"))
    {
        if (exceptionDetails.Error is AccessViolationException)
        {
            context.Response.StatusCode = 401;
        }

        context.Response.ContentType = "application/soap+xml";
        // In a $$ raw string, single braces are literal text and only double braces insert a
        // value.
        await context.Response.WriteAsync($$"""
<?xml version="1.0" encoding="utf-8"?>
<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:m="http://schemas.microsoft.com/exchange/services/2006/messages" xmlns:t="http://schemas.microsoft.com/exchange/services/2006/types">
    <s:Header>
        <t:ServerVersionInfo MajorVersion="15" MinorVersion="1" MajorBuildNumber="669" MinorBuildNumber="32" Version="Exchange2007_SP1" />
    </s:Header>
    <s:Body>
      <s:Fault>
        <Faultcode>s:EWSEmu.Error</Faultcode>
        <Faultstring>{{exceptionDetails.Error.Message}}</Faultstring>
        <Detail><Key></Key></Detail>
      </s:Fault>
    </s:Body>
</s:Envelope>
""");
    }
}));

// Session and authentication must run before authorization, and all three after routing so the
// endpoint's policy is known.
app.UseSession();
app.UseAuthentication();
app.UseAuthorization();

// The profiler middleware is added only when the advanced settings flag is on.
if (appConfig.AdvancedSettings.IsMiniprofilerOn)
{
    app.UseMiniProfiler();
}

app.MapControllers();

// Blocks until the host shuts down, which also stops the hosted services registered above.
await app.RunAsync();
