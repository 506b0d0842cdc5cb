/*
 * Runs bash with the given arguments through the shared external-process base, starting it from
 * the constructor. By default it runs synchronously; otherwise it runs asynchronously with the
 * shell flag off, and callers poll IsDone. RunFile runs one script and returns its trimmed output,
 * or null.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library;
using DorviLia.Core.Library.ExternalProcess;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    public class BashRunScript : AbstractExecExternalProcess, IDisposable
    {
        public static string? RunFile(ILogger<BashRunScript> logger, DorviLiaOsTypes currentos, string scriptfilename)
        {
            using var validator = new BashRunScript(logger, currentos, new List<string>{scriptfilename});
            return validator.GetAnyOutput()?.Trim();
        }

        public BashRunScript(ILogger<BashRunScript> logger, DorviLiaOsTypes currentOs, List<string> arguments, bool runSynchronized = true, bool disableRedirects = false, Dictionary<string, string> environmentVariables = null) : base(logger, currentOs, arguments, ".", disableRedirects)
        {
            UseShell = true;
            // Bash is registered only for Linux, at /usr/bin, and the working directory passed to
            // the base is ".".
            AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "bash");
            this.SetEnvironmentVariables(environmentVariables);

            if (runSynchronized)
            {
                this.RunSyncronized();
            }
            else
            {
                // UseShell is switched off before an asynchronous start. CertUpgradeValidator uses
                // this mode and polls IsDone.
                UseShell = false;
                this.RunAsyncronized();
            }
        }

        public override void PostRun()
        {
        }

        public override void PreRun()
        {
        }
    }
}
