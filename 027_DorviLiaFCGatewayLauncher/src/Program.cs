using System.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.GatewayLauncher;

public static class ProgramVersion
{
	// Version number format must be x.y.z where y is two digits and z is three digits,
	// so that it will always work with AssemblyVersion, which is required for RabbitMQ.
	public static StaticVersionInfo Version = new("GatewayLauncher", "34.04.236", "911556163", "GA");
}

public class Program
{
	private static readonly string _bubbaBrokerPathDefault = Path.Combine( // The equivalent of $"{Path.DirectorySeparatorChar}var{Path.DirectorySeparatorChar}db{Path.DirectorySeparatorChar}apps{Path.DirectorySeparatorChar}dorvilia_bubbagateway{Path.DirectorySeparatorChar}dorvilia_bubbagateway-container.tar" but platform agnostic
		Path.DirectorySeparatorChar.ToString(),
		"var",
		"db",
		"apps",
		"dorvilia_bubbagateway",
		"dorvilia_bubbagateway-container.tar");

	private static readonly string _bubbaSipPortDefault = "8989";
	private const string _bubbasipHostArgumentKey = "bubbasip_host";
	private const string _bubbasipPortArgumentKey = "bubbasip_port";
	private const string _bubbabrokerPathArgumentKey = "bubbabroker_path";

	private static Config _config;

	public static async Task Main(string[] args)
	{
		// Each entry pairs a usage pattern with its description. The key must match the constant
		// later passed to GetArgumentValue.
		var launcherSpecificArgs = new List<Tuple<string, string>>
		{
			new($"-{_bubbasipHostArgumentKey}=[PUBLIC IP]", "The public IP address for BubbaSIP."),
			new($"-{_bubbasipPortArgumentKey}=[PORT]", "The port number for BubbaSIP."),
			new($"-{_bubbabrokerPathArgumentKey}=[FILENAME]", $"Overridden image file for bubbabroker. Default is '{_bubbaBrokerPathDefault}'")
		};
		// Using statement to run SynergyServicesStartupHelper's Dispose function at the end of the program
		using var startupHelper = new SynergyServicesStartupHelper(ProgramVersion.Version, args, launcherSpecificArgs);

		// The using declaration disposes startupHelper only after the host has stopped and
		// InternalMain has returned.
		await InternalMain(args, startupHelper);

		Console.WriteLine($"Done");
	}

	private static async Task InternalMain(string[] args, SynergyServicesStartupHelper startupHelper)
	{
		// Startup failures go only to the console and are swallowed, so Main still prints "Done"
		// and returns normally.
		try
		{
			DeferredLogger.JalviviaInformation<Program>("Logs regarding particular gateway calls are prefixed by the SIP session ID ([<SIP session ID>] <Log Message>) from the SIP INVITE");
			// Create configuration
			CreateConfig(startupHelper);

			// Build and run host
			DeferredLogger.JalviviaInformation<Program>("Starting GatewayLauncher");
			// The config must exist before this call because that exact instance is registered as
			// a singleton.
			using var Launcher = BuildBubbaLauncherHost(_config);
			// Run blocks until the host shuts down, for example after StopApplication from the
			// health monitor.
			Launcher.Run();
		}
		catch (Exception e)
		{
			// Unable to proceed in this case, besides log.
			Console.WriteLine($"Program.Main in GatewayLauncher failed with '{e.Message}'. {e}");
		}
	}

	private static IHost BuildBubbaLauncherHost(Config config)
	{
		var builder = Host.CreateDefaultBuilder()
			.AddDorviLiaLogger(ProgramVersion.Version)
			.ConfigureServices((services) =>
			{
				// Add object instances to the DI container as singletons before default services.
				services.AddSingleton(config);

				// Default Launcher startup services via Startup
				Startup.ConfigureServices(services);
			});

		return DeferredLogger.JalviViaBuild(builder);
	}

	/// <summary>
	/// A null startupHelper, or a null value from GetArgumentValue, falls back to this machine's
	/// IP, port "8989", and the default broker path.
	/// </summary>
	private static void CreateConfig(SynergyServicesStartupHelper startupHelper = null)
	{
		_config = new Config
		{
			BubbaSIPhost = startupHelper?.GetArgumentValue(_bubbasipHostArgumentKey) ??
					   NetworkHelper.GetMyIpAddress(), // Bubba SIP host, public facing ip
			BubbaSIPport = startupHelper?.GetArgumentValue(_bubbasipPortArgumentKey) ??
					_bubbaSipPortDefault, // Bubba SIP port
			BubbaBrokerPath = startupHelper?.GetArgumentValue(_bubbabrokerPathArgumentKey) ??
						 _bubbaBrokerPathDefault
		};
	}

}
