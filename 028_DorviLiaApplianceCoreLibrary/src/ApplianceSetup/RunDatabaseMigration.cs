/*
 * Console job that asks for confirmation, or takes the yes argument, and then constructs
 * FullDatabaseMigration with the decrypted system bootstrap and a trailing true flag. The STIG and
 * SuiteCloud states are shown before the prompt. On failure it writes only the exception message,
 * not the full exception, and exits with code 2.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    /// <summary>
    /// This program will try to apply any missing database migrations to the database, and then start up.
    /// This is to auto-upgrade afer new releases.
    /// </summary>
    public class RunDatabaseMigration : AbstractManager
    {
        private readonly ILoggerFactory _loggerFactory;
        public RunDatabaseMigration(ILoggerFactory loggerFactory, DorviLiaOsTypes ostype) : base("dorvilia_databasemigration.log", true, ostype, false)
        {
            _loggerFactory = loggerFactory;
        }

        public override void ShowHelp()
        {
            Console.WriteLine(toA("yes", "", "Answer yes on all questions (non-interactive)"));
        }

        public override void RunInner(Dictionary<string, string> arguments)
        {
            var answerIsYes = false;

            // The helpers are created on each run rather than in the constructor, and are passed
            // on to the migration.
            var stigHelper = new StigHelper(); var suiteCloudHelper = new SuiteCloudHelper();
            string argument;
            // The yes key acts by its presence alone, whatever its value.
            if (arguments.TryGetValue("yes", out argument))
            {
                answerIsYes = true;
            }

            PrintProgramHeader("DorviLia Database Migration");

            var info = "This program will run the full database migration job, and apply any new changes to the system\n";
            info += "Environment variables set in config file:\n";
            info += $"Stig enabled: {stigHelper.IsStigModeEnabled()}\n";
            info += $"SuiteCloude enabled: {suiteCloudHelper.IsInSuiteCloud()}";
            if (!Continue(info, "Do you want to run the database migration script now?", answerIsYes))
            {
                Console.WriteLine("Press any key to continue");
                Console.ReadKey();
                return;
            }

            WriteLine("Starting Migration");
            try
            {
                // Unlike the initialization job, this passes
                // StaticConfigurations.GetDecryptedSystemBootstrap rather than the inherited
                // Bootstrap, and it does not check or create the database user first.
                new FullDatabaseMigration(StaticConfigurations.GetDecryptedSystemBootstrap, stigHelper, suiteCloudHelper, _loggerFactory, true);
            }
            catch(Exception e)
            {
                WriteLine("Fatal error happend during database migration, system is now in invalid state!");
                WriteLine("Error: " + e.Message);
                Environment.Exit(2);
            }
        }
    }
}
