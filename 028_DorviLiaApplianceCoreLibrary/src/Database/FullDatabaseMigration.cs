/*
 * Brings the PostgreSQL databases up to date by running a fixed sequence of migration steps, all
 * from the constructor, so creating an instance is what performs the migration. Each step is a
 * private method that optionally logs its start, builds the matching migration object with a
 * logger from the shared factory and calls its RunMigrations. Steps run one after another in the
 * order written. An exception from any step other than the old-schema cleanup propagates out of
 * the constructor, and the remaining steps do not run. Which steps run depends on STIG mode and on
 * the product type reported by ProducttypeHelper.
 */
using Microsoft.Extensions.Logging;

using DorviLia.Appliance.Core.Library.Database.BootstrapScripts;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Database.CallRecordsScripts;
using DorviLia.Appliance.Core.Library.Database.CoreScripts;
using DorviLia.Appliance.Core.Library.Database.FightclubScripts;
using DorviLia.Appliance.Core.Library.Database.JoinScripts;
using DorviLia.Appliance.Core.Library.Database.PitbullScripts;
using DorviLia.Appliance.Core.Library.Database.PhonebookScripts;
using DorviLia.Appliance.Core.Library.Database.LorraVoScripts;
using DorviLia.Appliance.Core.Library.Database.ReportScripts;
using DorviLia.Appliance.Core.Library.Database.StatsScripts;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Database.ConfigScripts;

namespace DorviLia.Appliance.Core.Library.Database;

public class FullDatabaseMigration
{
    /// <summary>
    /// Kept so each step can create a logger typed to its own migration class.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<FullDatabaseMigration> _logger;

    public bool Terminate { get; set; }

    /// <summary>
    /// printlog only controls the per-step start messages; runAllMigrations forces both the suite
    /// and the connect branches regardless of product type.
    /// </summary>
    public FullDatabaseMigration(
        BootstrapPersistentData bootstrap,
        IStigHelper stigHelper,
        ISuiteCloudHelper suiteCloudHelper,
        ILoggerFactory loggerFactory,
        bool printlog = false,
        bool runAllMigrations = false)
    {
        this._loggerFactory = loggerFactory;
        this._logger = loggerFactory.CreateLogger<FullDatabaseMigration>();
        
        // First check version to avoid confusion if user is running old postgres
        DatabaseMigrationHelper.VerifyPostgresVersion(bootstrap, this._logger, nameof(FullDatabaseMigration));
        // Like the version check, the UTC timezone check runs before any database is created or
        // migrated.
        DatabaseMigrationHelper.CheckTimezoneIsSetToUTC(bootstrap, this._logger, nameof(FullDatabaseMigration));

        // With STIG mode enabled this class neither creates the main database nor installs
        // extensions; later steps then run against whatever already exists.
        if (!stigHelper.IsStigModeEnabled())
        {
            this.RunMaindatabaseCreation(bootstrap, printlog);

            // Extension migrations run only when the required extensions are reported missing, and
            // only after the main database creation step.
            if (!DatabaseHelper.RequiredExtensionsAreInstalled(this._logger))
            {
                this.RunExtensions(bootstrap, printlog);
            }
        }

        // Common db updates
        this.RunCore(bootstrap, printlog);
        // Core and config migrations run for every product type and in STIG mode alike.
        this.RunConfig(bootstrap, printlog);

        // Suite db updates
        if (ProducttypeHelper.IsSuite() | runAllMigrations)
        {
            // This branch runs when the product is a suite or when runAllMigrations is set;
            // IsSuite() is called either way because | does not short-circuit.
            this._logger.JalviviaDebug("Running FullDatabaseMigration for SUITE.");
            this.RunJoin(bootstrap, printlog);
            this.RunLorraVo(bootstrap, printlog);
            this.RunPhonebook(bootstrap, printlog);
            // Old-schema cleanup runs between phonebook and Pitbull, and it is the one step whose
            // failure is logged and ignored.
            this.RemoveOldSchemas(bootstrap, printlog);
            this.RunPitbull(bootstrap, printlog, stigHelper, suiteCloudHelper);
            if (!stigHelper.IsStigModeEnabled())
            {
                // Keycloak database and user creation is skipped in STIG mode, the same as the
                // main database creation above.
                this.RunKeycloakDatabaseCreation(bootstrap, printlog);
            }
            else
            {
                this._logger.JalviviaInformation("Stig mode enabled so some db scripts are not run");
            }

            // Deletes the suite API database and its user if they exist, after the Keycloak step
            // and before reports and stats.
            this.RunRemoveSuiteDbApi(bootstrap, printlog);
            this.RunReports(bootstrap, printlog);
            this.RunStats(bootstrap, printlog);
        }

        // Connect db updates
        if (ProducttypeHelper.IsConnect() | runAllMigrations)
        {
            // Runs when the product is connect or runAllMigrations is set; with runAllMigrations
            // both this branch and the suite branch run, suite first.
            this._logger.JalviviaDebug("Running FullDatabaseMigration for CONNECT.");
            this.RunFightclub(bootstrap, printlog);
            this.RunCallRecords(bootstrap, printlog);
        }
    }

    /// <summary>
    /// Called only when STIG mode is off.
    /// </summary>
    private void RunMaindatabaseCreation(BootstrapPersistentData bootstrap, bool printlog)
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running database-main routine");
        }

        DatabaseMigrationHelper.CreateDatabaseMain_ifNotExists(bootstrap, this._logger, nameof(FullDatabaseMigration));
    }

    private void RunKeycloakDatabaseCreation(BootstrapPersistentData bootstrap, bool printlog)
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running database-Keycloak routine");
        }

        DatabaseMigrationHelper.CreateDatabaseAndUserKeycloak_ifNotExists(bootstrap, this._logger, nameof(FullDatabaseMigration));
    }

    private void RunExtensions(BootstrapPersistentData bootstrap, bool printlog)
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running Extensions routine");
        }

        // Extension handling gets its own typed logger from the shared factory, like the other
        // migration steps.
        var handling = new DatabaseExtensionHandling(bootstrap, this._loggerFactory.CreateLogger<DatabaseExtensionHandling>());
        handling.RunMigrations();
    }

    private void RunCore(BootstrapPersistentData bootstrap, bool printlog)  // Database: CoreDatabaseMigrations
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running Core routine");
        }

        var core = new CoreDatabaseMigrations(bootstrap, this._loggerFactory.CreateLogger<CoreDatabaseMigrations>());
        core.RunMigrations();
    }

    private void RunConfig(BootstrapPersistentData bootstrap, bool printlog)  // Database: ConfigDatabaseMigrations
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running Config routine");
        }

        var config = new ConfigDatabaseMigrations(bootstrap, this._loggerFactory.CreateLogger<ConfigDatabaseMigrations>());
        config.RunMigrations();
    }

    /// <summary>
    /// Pitbull is the only step that also receives the STIG and suite cloud helpers passed to the
    /// constructor.
    /// </summary>
    private void RunPitbull(BootstrapPersistentData bootstrap, bool printlog, IStigHelper stigHelper, ISuiteCloudHelper skyCloudHelper) //  Database: PitbullDatabaseMigrations
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running Pitbull/Analyze routine");
        }

        var pitbull = new PitbullDatabaseMigrations(bootstrap, stigHelper, skyCloudHelper, this._loggerFactory.CreateLogger<PitbullDatabaseMigrations>());
        pitbull.RunMigrations();
    }

    private void RunJoin(BootstrapPersistentData bootstrap, bool printlog)  //  Database: JoinDatabaseMigrations
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running Join routine");
        }

        // Unlike the other steps, Join migrations receive the whole logger factory rather than a
        // single logger.
        var join = new JoinDatabaseMigrations(bootstrap, this._loggerFactory);
        join.RunMigrations();
    }

    private void RunLorraVo(BootstrapPersistentData bootstrap, bool printlog) // Database: LorraVoDatabaseMigration
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running LorraVo/Event Reciever routine");
        }

        var lorravo = new LorraVoDatabaseMigrations(bootstrap, this._loggerFactory.CreateLogger<LorraVoDatabaseMigrations>());
        lorravo.RunMigrations();
    }

    private void RunReports(BootstrapPersistentData bootstrap, bool printlog)   //  Database: ReportDatabaseMigrations
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running reports routine");
        }

        var reports = new ReportDatabaseMigrations(bootstrap, this._loggerFactory.CreateLogger<ReportDatabaseMigrations>());
        reports.RunMigrations();
    }

    private void RunRemoveSuiteDbApi(BootstrapPersistentData bootstrap, bool printlog)
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running DeleteSuiteApiDatabaseAndUserIfExists routine");
        }

        DatabaseMigrationHelper.DeleteSuiteApiDatabaseAndUserIfExists(bootstrap, this._logger, nameof(FullDatabaseMigration));
    }

    private void RemoveOldSchemas(BootstrapPersistentData bootstrap, bool printlog)
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running RemoveOldSchemas routine");
        }

        // Failures here are caught and logged at information level with only the exception
        // message, so the run continues with the Pitbull step.
        try
        {
            var cleanup = new RemoveOldDbObjects(bootstrap, this._loggerFactory.CreateLogger<RemoveOldDbObjects>());
            cleanup.RunMigrations();
        }
        catch (Exception e)
        {
            this._logger.JalviviaInformation("RemoveOldSchemas migration script failed. But we wont stop upgrade for this reason: " + e.Message);
        }
    }

    private void RunCallRecords(BootstrapPersistentData bootstrap, bool printlog) // Database: CallRecordsMigrations
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running CallRecords routine");
        }

        var callrecords = new CallRecordsMigrations(bootstrap, this._loggerFactory.CreateLogger<CallRecordsMigrations>());
        callrecords.RunMigrations();
    }

    private void RunFightclub(BootstrapPersistentData bootstrap, bool printlog) // Database: FightclubScriptsDatabaseMigrations
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running Fightclub routine");
        }

        var fightclub = new FightclubScriptsDatabaseMigrations(bootstrap, this._loggerFactory.CreateLogger<FightclubScriptsDatabaseMigrations>());
        fightclub.RunMigrations();
    }

    private void RunPhonebook(BootstrapPersistentData bootstrap, bool printlog)
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running Phonebook routine");
        }

        var pb = new PhonebookDatabaseMigrations(bootstrap, this._loggerFactory.CreateLogger<PhonebookDatabaseMigrations>());
        pb.RunMigrations();
    }

    private void RunStats(BootstrapPersistentData bootstrap, bool printlog)
    {
        if (printlog)
        {
            this._logger.JalviviaInformation("Running Stats routine");
        }

        var stats = new StatsDatabaseMigrations(bootstrap, this._loggerFactory.CreateLogger<StatsDatabaseMigrations>());
        stats.RunMigrations();
    }
}
