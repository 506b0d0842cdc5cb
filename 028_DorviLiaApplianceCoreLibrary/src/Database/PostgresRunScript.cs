/*
 * Starts psql on a script file, using connection arguments built from the bootstrap data. The
 * constructor launches the process asynchronously, so callers poll IsDone and then read the exit
 * code and output, as PostgresSQLRunner.RunScript does.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library;
using DorviLia.Core.Library.ExternalProcess;
using DorviLia.Core.Library.Log;


namespace DorviLia.Appliance.Core.Library.Database
{
    public class PostgresRunScript : AbstractExecExternalProcess
    {
        public PostgresRunScript(ILogger<PostgresRunScript> logger, DorviLiaOsTypes currentOs, BootstrapPersistentData? db, string scriptfile = "") : base(logger, currentOs, SQLConnectionString.GetConnectionstringArgumentsForRunningsqlscriptfiles(db, scriptfile), ".")
        {
            AddOsProgramPath(DorviLiaOsTypes.Linux, $"/usr/bin/", "psql");
            RunAsyncronized();
        }

        public override void PostRun()
        {
        }

        public override void PreRun()
        {
        }
    }
}
