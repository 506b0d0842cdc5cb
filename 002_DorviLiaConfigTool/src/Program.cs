/*
 * Builds and runs the config tool's web host. It registers database, job, license, audit, security
 * and configuration services as container singletons, with one scoped service, and stamps the
 * program version into the heartbeat settings. It then serves the controllers with Newtonsoft JSON
 * on localhost port 5002. Each request passes through the /config path base, routing, token
 * authentication and authorization, in that order, before it reaches a controller.
 */
using DorviLia.ConfigTool;
using DorviLia.ConfigTool.Code;
using DorviLia.ConfigTool.Database;
using DorviLia.ConfigTool.Models;

using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Integrations.JobSystem;

using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Security;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Endpoints;
using DorviLia.Config.Library.Utils;

var startup = new SynergyServicesStartupHelper(ProgramVersion.Version, args);

var builder = WebApplication.CreateBuilder(args).AddDorviLiaLogger(ProgramVersion.Version);

// The factory runs once, when the singleton is first resolved, so the decrypted bootstrap is read
// a single time per process.
builder.Services.AddSingleton<BootstrapPersistentData>(_ => StaticConfigurations.GetDecryptedSystemBootstrap);
builder.Services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
builder.Services.AddSingleton<DbHandler>();
// Both interfaces resolve to the DbHandler singleton registered above, so all three share a single
// instance.
builder.Services.AddSingleton<IDbHandler>(x => x.GetRequiredService<DbHandler>());
builder.Services.AddSingleton<IDbHandlerConfigV1>(x => x.GetRequiredService<DbHandler>());
builder.Services.AddSingleton<ICoreDbHandler, CoreDbHandler>();
builder.Services.AddSingleton<JoinDbHandler>();
builder.Services.AddSingleton<IJobManager, JobManager>();
builder.Services.AddSingleton<LicenseRepository>();
builder.Services.AddSingleton<ILicenseReader, LicenseReader>();
builder.Services.AddSingleton<IStigHelper, StigHelper>();
builder.Services.AddSingleton<IAuditLogWriter, AuditLogWriterJalvivia>();
builder.Services.AddSingleton<IAuditLogger, AuditLogger>();
builder.Services.AddSingleton<IProxyDetailsHelper, ProxyDetailsHelper>();
builder.Services.AddSingleton<ICiscoEndpointReader, CiscoEndpointReader>();
builder.Services.AddSingleton<PasswordAndSecretsHelper>();
builder.Services.AddSingleton<ConfigValidator>();
builder.Services.AddSingleton<DeployedConfigCache>();
builder.Services.AddSingleton<PhonebookRepository>();
builder.Services.AddScoped<SetLastlogin>();
// ConfigurationSet/Export stamps this version into the exported file.
builder.Services.Configure<HeartBeatConfig>(heartBeat => heartBeat.Version = ProgramVersion.Version.GetVersion());

builder.Services.AddControllers().AddNewtonsoftJson();
// The default scheme name and the name the handler is registered under must match, or
// authentication would not use the token handler.
builder.Services.AddAuthentication("TokenAuthenticationScheme")
    .AddScheme<TokenAuthenticationOptions, TokenAuthenticationHandler>("TokenAuthenticationScheme", null);

// nginx proxies /config/ to http://localhost:5002/config.
builder.WebHost.UseUrls("http://localhost:5002");

var app = builder.Build();

app.Services.GetRequiredService<ILogger<Program>>()
    .JalviviaInformation("Starting config tool on http://localhost:5002/config");

// Placed before UseRouting so the /config prefix is stripped from the path before routes are
// matched.
app.UsePathBase("/config");
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

await app.RunAsync();
