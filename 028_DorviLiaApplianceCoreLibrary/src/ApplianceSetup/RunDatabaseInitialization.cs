/*
 * Console job that, after confirmation or the yes argument, creates the main database user when it
 * is missing and then runs the full database migration. User creation comes first, so the
 * migration starts after any missing user has been handled. An exception in either step is written
 * to the log with its formatted details and ends the process with exit code 2.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    public class RunDatabaseInitialization : AbstractManager
    {
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Both helpers are created once in the constructor and shared by the info text, user
        /// creation and migration.
        /// </summary>
        private IStigHelper stigHelper; private ISuiteCloudHelper suiteCloudHelper;
        public RunDatabaseInitialization(ILoggerFactory loggerFactory, DorviLiaOsTypes ostype) : base("dorvilia_databaseinitialization.log", true, ostype, false)
        {
            _loggerFactory = loggerFactory;
            stigHelper = new StigHelper();
            suiteCloudHelper = new SuiteCloudHelper();
        }

        public override void ShowHelp()
        {
            Console.WriteLine(toA("yes", "", "Answer yes on all questions (non-interactive)"));
        }

        public override void RunInner(Dictionary<string, string> arguments)
        {
            var answerIsYes = false; string argument;

            // Only the presence of the yes key matters; its value is ignored.
            if (arguments.TryGetValue("yes", out argument))
            {
                answerIsYes = true;
            }
            PrintProgramHeader("DorviLia Database Initialization");

            var info = "This program will verify the database, and create missing schemas/tables/++.";
            info += $"{Environment.NewLine} Stig Mode: {stigHelper?.IsStigModeEnabled()}";
            info += $"{Environment.NewLine} Suite cloud: {suiteCloudHelper?.IsInSuiteCloud()}";
            // Declining waits for a key press and returns without touching the database.
            if (!Continue(info, "Do you want to run the database initialization script now?", answerIsYes))
            {
                Console.WriteLine("Press any key to continue");
                Console.ReadKey();
                return;
            }

            Console.WriteLine("Logfile for this job can be found here '" + LogFileFullPath + "'.");

            WriteLine("Starting Initialization");

            try
            {
                CreateMainDbUser_ifShould();
                RunDatabaseMigrations();

                WriteLine("Database initialization completed, database is OK.");
            }
            catch (Exception e)
            {
                WriteLine(DorviLia.Core.Library.Log.ExceptionHelper.GetFormattedException(e));
                WriteLine("Fatal error happened during database initialization, system might be in invalid state!");
                Environment.Exit(2);
            }
        }

        private void CreateMainDbUser_ifShould()
        {
            if (stigHelper.IsStigModeEnabled())
            {
                WriteLine("Stig mode. Will skip creating database '" + DatabaseHelper.Username_MAIN() + "'");
                return;
            }

            // The user is created only when it is missing and the database already exists, so
            // nothing is created here if both are missing. In STIG mode the earlier return skips
            // this check entirely.
            if (!DatabaseHelper.UserExists_MAIN() && DatabaseHelper.DatabaseExists_MAIN())
            {
                WriteLine("The database user '" + DatabaseHelper.Username_MAIN() + "' is missing, will try to create it.");
                DatabaseHelper.CreateMainUser(_loggerFactory, true);
            }
        }

        private void RunDatabaseMigrations()
        {
            // Only the constructor is called, with the inherited Bootstrap and both helpers, and
            // the instance is discarded.
            new FullDatabaseMigration(Bootstrap, stigHelper, suiteCloudHelper, _loggerFactory);
        }
    }
}
