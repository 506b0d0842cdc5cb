// Stand-ins for the outside servers that DorviLia calls, so its programs can run on this machine: one program, a
// folder per server, started on loopback with the server's name as first argument:
//   graph    Microsoft Graph (v1.0 and the beta routes called) and the Microsoft identity client-credentials token route
//   signin   an OpenID Connect provider shaped like Keycloak (discovery, authorize with PKCE, token, keys)
//   smtp     an SMTP sink that writes every message it receives to a folder
//   licence  the Gatsby licence API and usage-report upload, which refuses every request
// Data lives in memory, seeded from the JSON file given by --seed. HTTPS listeners use a certificate made at start
// and written to --cert-dir (add that folder to SSL_CERT_DIR of the calling program to trust it).
using DorviLia.StandIns.Graph;
using DorviLia.StandIns.Licence;
using DorviLia.StandIns.Mail;
using DorviLia.StandIns.Shared;
using DorviLia.StandIns.SignIn;

var server = args.FirstOrDefault(a => !a.StartsWith("-"))?.ToLowerInvariant();
var builder = WebApplication.CreateBuilder(args.Where(a => a != server).ToArray());
var certificate = StandInCertificate.Create(server ?? "standin", builder.Configuration["cert-dir"]);
builder.WebHost.ConfigureKestrel(o => o.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));

WebApplication app;
switch (server)
{
    case "graph":
        builder.Services.AddSingleton(new GraphStore(SeedFile.Read(builder.Configuration["seed"])));
        app = builder.Build();
        GraphStandIn.Map(app);
        break;
    case "signin":
        builder.Services.AddSingleton(new SignInStore(SeedFile.Read(builder.Configuration["seed"])));
        app = builder.Build();
        SignInStandIn.Map(app);
        break;
    case "smtp":
        // No HTTP here: the sink is a TCP listener in a plain host.
        var host = Host.CreateApplicationBuilder(args.Where(a => a != server).ToArray());
        host.Services.AddSingleton(new SmtpSinkOptions(
            int.Parse(host.Configuration["port"] ?? "2525"),
            host.Configuration["mail-dir"] ?? throw new ArgumentException("--mail-dir <folder> is required"),
            certificate));
        host.Services.AddHostedService<SmtpSink>();
        host.Build().Run();
        return 0;
    case "licence":
        app = builder.Build();
        LicenceStandIn.Map(app);
        break;
    default:
        Console.Error.WriteLine("usage: dotnet run --project stubs/DorviLia.StandIns -- <graph|signin|smtp|licence> [--urls ...] [--seed file.json] [--cert-dir dir] [--mail-dir dir --port n]");
        return 2;
}

app.Run();
return 0;
