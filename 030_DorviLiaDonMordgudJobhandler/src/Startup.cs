/*
 * Registers the service's dependencies with the host container: the bootstrap data Program
 * supplies, database and job infrastructure, the hosted Worker, and a group of IJobHandler
 * implementations. Apart from the hosted Worker, every registration is a singleton, created once
 * on first resolution and shared for the host's lifetime.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;
using DorviLia.Config.Library.Services;
using DorviLia.Core.Integrations.JobSystem;
using DorviLia.JobSystem;
using Microsoft.Extensions.DependencyInjection;

namespace DorviLia.DonMordgudJobhandler
{
    public class Startup
    {
        private BootstrapPersistentData bootstrapglobal;
        public Startup(BootstrapPersistentData bootstrapglobal)
        {
            this.bootstrapglobal = bootstrapglobal;
        }
        /// <summary>
        /// The host builder calls this during Build, before any service is resolved; because the
        /// passed instance is registered directly, the container returns that exact object and does
        /// not dispose it.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {   
            //dependency injection of configurations
            services.AddSingleton(bootstrapglobal);

            //Other DI
            services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
            services.AddSingleton<IJobManager, JobManager>();
            services.AddSingleton<Logbundler>();
            services.AddSingleton<AppliancesRepository>();
            services.AddSingleton<AppliancetypeFilehandler>();
            // Worker starts when host.Run starts the host, and it can take any singleton
            // registered in this method.
            services.AddHostedService<Worker>();
            services.AddSingleton<IUpgradeValidator, CertUpgradeValidator>();
            services.AddSingleton<IGatsbyLicenseService, GatsbyLicenseService>();

            // All handlers share the IJobHandler interface, so resolving IEnumerable<IJobHandler>
            // yields every one in registration order, while a single IJobHandler resolves to the
            // last, GetCalendarGroupsJobHandler.
            services.AddSingleton<IJobHandler, GetLicenseDataJobHandler>();
            services.AddSingleton<PemCertificateLoader>();
            services.AddSingleton<IJobHandler, CertificateHandler>();
            services.AddSingleton<IJobHandler, LogBundleJobHandler>();
            services.AddSingleton<IJobHandler, ServiceListJobhandler>();
            services.AddSingleton<IJobHandler, GetApplianceRolesJobHandler>();
            services.AddSingleton<IJobHandler, ChangeApplianceTypeJobHandler>();
            services.AddSingleton<IJobHandler, DebugModeJobHandler>();
            services.AddSingleton<IUpgradeSuiteContainerService, UpgradeSuiteContainerService>();
            services.AddSingleton<IJobHandler, UpgradeSuiteContainerJobHandler>();
            services.AddSingleton<IJobHandler, UpgradeSuiteContainerJobHandlerPart2>();
            services.AddSingleton<IJobHandler, PolyConnectionTestJobHandler>();
            services.AddSingleton<IJobHandler, GetCalendarGroupsJobHandler>();
            services.AddSingleton<ILicenseReader, LicenseReader>();
            services.AddSingleton<LicenseRepository>();
        }

    }
}
