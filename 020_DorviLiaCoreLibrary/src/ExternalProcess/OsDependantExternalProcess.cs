/*
 * Wraps awk as an external process that runs to completion inside its own constructor. GetValue
 * creates one, returns the trimmed output and disposes it. Only FreeBSD and Linux, plus their enum
 * aliases, have a program location.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Core.Library.ExternalProcess;

public static class OsDependantExternalProcess
{
    public class CustomAwk : AbstractExecExternalProcess
    {
        public string Value = string.Empty;

        public CustomAwk(ILogger<CustomAwk> logger, DorviLiaOsTypes currentOs, string parser, string file) : base(logger, currentOs, new List<string>(new string[] { "\"" + parser + "\"", file }))
        {
            AddOsProgramPath(DorviLiaOsTypes.FreeBSD, "/usr/bin", "awk");
            AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "awk");

            RunSyncronized();
            Value = GetAnyOutput()?.Trim() ?? string.Empty;
        }

        public override void PostRun()
        {
            // GetAnyOutput empties the buffers, so on a non-zero exit the output logged here is
            // already consumed when the constructor reads Value.
            if (GetExitCode() != 0)
            {
                Logger.JalviviaDebug("Problem running awk " + GetAnyOutput());
            }
        }

        public override void PreRun()
        {
        }

        public static string GetValue(ILogger<CustomAwk> logger, DorviLiaOsTypes currentos, string parser, string file)
        {
            using var proc = new CustomAwk(logger, currentos, parser, file);
            return proc.Value;
        }
    }
}
