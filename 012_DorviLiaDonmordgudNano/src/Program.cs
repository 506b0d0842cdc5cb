/*
 * Builds and runs the generic host. It registers shared singletons: the bootstrap data, a database
 * connection factory, the config reader, license and usage-report types, and the system
 * TimeProvider. It then reads the appliance type to decide which hosted services run. An unknown
 * type returns before the host is built. Any exception during build or run is written to the
 * console, and Main still returns normally.
 */
using DorviLia.Appliance.Core.Library;

using DorviLia.Appliance.Core.Library.Config;

using DorviLia.Appliance.Core.Library.Database;

using DorviLia.Appliance.Core.Library.Database.Bootstrap;

using DorviLia.Appliance.Core.Library.Deployer.Configbot;

using DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;

using DorviLia.Appliance.Core.Library.Network;

using DorviLia.Appliance.Core.Library.UsageReport;

using DorviLia.Core.Library;

using DorviLia.Core.Library.Log;

using DorviLia.Core.Library.Log.ModernLog;



namespace DorviLia.DonmordgudNano;



internal class Program

{

#pragma warning disable CS1591

    public static async Task Main(string[] args)

    {

        try

        {

            // The helper stays in scope for the host's whole lifetime. It is disposed after
            // RunAsync finishes or on the early return.
            using (new SynergyServicesStartupHelper(ProgramVersion.Version, args))

            {

                HostApplicationBuilder builder = Host.CreateApplicationBuilder(args)

                    .AddDorviLiaLogger(ProgramVersion.Version);



                SuiteCloudHelper suiteCloudHelper = new SuiteCloudHelper();

                // Read once before building, then registered as a single shared instance.
                BootstrapPersistentData bootStrap = StaticConfigurations.GetDecryptedSystemBootstrap;



                builder.Services.AddSingleton<ISuiteCloudHelper>(suiteCloudHelper);

                builder.Services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();

                builder.Services.AddSingleton(bootStrap);



                builder.Services.AddSingleton<IConfigReader, ConfigReader>();

                builder.Services.AddSingleton<SystemInfoHandler>();

                builder.Services.AddSingleton<LicenseDownloader>();



                builder.Services.AddSingleton<LicenseRepository>();

                builder.Services.AddSingleton<ILicenseReader, LicenseReader>();



                builder.Services.AddSingleton<IGatsbyWrapper, GatsbyWrapper>();



                builder.Services.AddSingleton<IVersionInfo>(ProgramVersion.Version);

                // LicenseDownloaderService uses this for current time and its delays.
                builder.Services.AddSingleton(TimeProvider.System);



                builder.Services.AddSingleton<UsageReportRepository>();



                // Logged through DeferredLogger because the host, and so the configured logger,
                // does not exist yet.
                DeferredLogger.JalviviaInformation<Program>($"IP address of system: {NetworkHelper.GetMyIpAddress()}");



                ApplianceTypeEnum applianceType = new AppliancetypeFilehandler().Read();

                switch (applianceType)

                {

                    // License and usage-report services always run here. The other four run only
                    // when IsInSuiteCloud is false.
                    case ApplianceTypeEnum.SynergyAppliance:

                        builder.Services.AddHostedService<LicenseDownloaderService>();

                        builder.Services.AddHostedService<UsageReportUploadService>();

                        if (!suiteCloudHelper.IsInSuiteCloud())

                        {

                            builder.Services.AddHostedService<SystemInfoHandlerService>();

                            builder.Services.AddHostedService<ConfigureGrafanaForContainerService>();

                            builder.Services.AddHostedService<SuiteConfigChangeHandler>();

                            builder.Services.AddHostedService<RemoveDebugFileService>();

                        }



                        break;

                    // Nano runs only system info and license download.
                    case ApplianceTypeEnum.SynergyNano:

                        builder.Services.AddHostedService<SystemInfoHandlerService>();

                        builder.Services.AddHostedService<LicenseDownloaderService>();

                        break;

                    default:

                        // Printed with Console because the host is never built, so nothing goes
                        // through the logger.
                        Console.WriteLine($"Will exit due to unexpected appliancetype '{applianceType}' in file '{AppliancetypeFilehandler.FullPath}'. Expected '{ApplianceTypeEnum.SynergyAppliance}' or '{ApplianceTypeEnum.SynergyNano}'.");

                        return;

                }



                // RunAsync completes when the host shuts down.
                await DeferredLogger.JalviViaBuild(builder).RunAsync();

            }

        }

        catch (Exception ex)

        {

            Console.WriteLine($"Failed with '{ex.Message}' in Main. {ex}");

        }

    }

#pragma warning restore CS1591

}
