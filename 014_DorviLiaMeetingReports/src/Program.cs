/*
 * Builds and runs a generic host that logs through the shared logger extension and hosts
 * MeetingReportsWorker.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;


namespace DorviLia.MeetingReports
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            var helper = new SynergyServicesStartupHelper(ProgramVersion.Version, args);


            var host = Host.CreateDefaultBuilder(args)
                .AddDorviLiaLogger(ProgramVersion.Version, resetSerilogLogFile: true)
                .ConfigureServices(services =>
                {
                    // A single connection factory is shared by everything, and the repositories
                    // are transient. Because a hosted service is created once, the worker keeps
                    // the one repository instance of each kind that it receives.
                    services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
                    services.AddTransient<IRepositoryLegacy, LegacyMeetingRepository>();
                    services.AddTransient<IRepositoryMeetingReports, MeetingReportsRepository>();
                    services.AddHostedService<MeetingReportsWorker>();

                })
            .Build();

            // Blocks until the host shuts down, which cancels the token that the worker loop
            // checks.
            host.Run();
        }
    }
}
