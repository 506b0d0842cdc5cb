/*
 * Runs SQL text through psql as the postgres user by way of sudo, and does all of it inside the
 * constructor. The text is written to a temp file, the process runs synchronously, and the trimmed
 * output is kept in ScriptOutput before the file is deleted.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library;
using DorviLia.Core.Library.ExternalProcess;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace DorviLia.Appliance.Core.Library.Database
{
    public class PostgresRunRootScript : AbstractExecExternalProcess
    {
        public string ScriptOutput { get; set; }

        public PostgresRunRootScript(ILoggerFactory loggerFactory, DorviLiaOsTypes currentOs, string database, string scriptcontent) : base(loggerFactory.CreateLogger<PostgresRunRootScript>(), currentOs,Array.Empty<string>(), Path.GetTempPath())
        {
            var tempfile = Path.GetTempFileName();
            File.WriteAllText(tempfile, scriptcontent);
            // Changes the temp file's mode before psql, running as another user, reads it.
            FixOwnership.Chmod.Set(loggerFactory, tempfile, "0655");
            List<string> args = new List<string>();
            args.Add("-u");
            args.Add("postgres");
            args.Add("/usr/bin/psql");
            args.Add(database);
            args.Add("-nAtbf");
            args.Add(tempfile);

            
            SetArguments(args);
            // The program started is sudo, and psql and its arguments are passed to it.
            AddOsProgramPath(DorviLiaOsTypes.Linux, $"/usr/bin/", "sudo");
            RunSyncronized();

            // A nonzero exit only logs a warning. The output is still stored and nothing is
            // thrown.
            if (GetExitCode() != 0)
            {
                Logger.JalviviaWarning("Postgres script output: " + GetAnyOutput());
            }

            ScriptOutput = GetAnyOutput().Trim();
            File.Delete(tempfile);
        }


        public override void PostRun()
        {
        }

        public override void PreRun()
        {
        }
    }
}
