/*
 * Reads the Linux product UUID by running cat on /sys/class/dmi/id/product_uuid through an
 * external-process helper. If that fails, it uses a product_uuid file in the temp directory
 * instead. The helper runs the command in its constructor, and GetValue then checks the exit code.
 * If neither source works, the original exception is rethrown.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library;
using DorviLia.Core.Library.ExternalProcess;
using DorviLia.DalroTra.BusinessLogic;
using DorviLia.DalroTra.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace DorviLia.DalroTra.Client
{
    public sealed class LinuxSystemID : IMachineId
    {
        private readonly ILogger<HashMachineId> _logger;

        public LinuxSystemID(ILogger<HashMachineId> logger)
        {
            _logger = logger;
        }

        public string FindSystemID()
        {
            try
            {
                //If ran as Root you can find get ID with /sys/class/dmi/id/product_uuid
                return HashMachineId.GetValue(_logger);
            }
            catch (Exception)
            {
                //Could be debugging so default to a tempfile
                var defaultdebugFileName = Path.Combine(Path.GetTempPath(), "product_uuid");
                // The fallback file's trimmed contents are returned without any format check.
                if (File.Exists(defaultdebugFileName))
                {
                    Console.WriteLine("WARNING: Using fallback! " + defaultdebugFileName);
                    return File.ReadAllText(defaultdebugFileName).Trim();
                }
                else
                {
                    Console.WriteLine("Problem getting machine uuid file, in debug try adding a uuid to " + defaultdebugFileName);
                    // A bare throw keeps the original exception and its stack trace for the
                    // caller.
                    throw;
                }
            }
        }

        public class HashMachineId : AbstractExecExternalProcess
        {
            public string Value = string.Empty;
            /// <summary>
            /// Running synchronously inside the constructor means Value is already set once the
            /// object exists. Only the first space-separated token of the trimmed output is kept.
            /// </summary>
            public HashMachineId(ILogger<HashMachineId> logger) : base(logger, DorviLiaOsTypes.OS_LINUX, new List<string>() { "/sys/class/dmi/id/product_uuid" })
            {
                base.AddOsProgramPath(DorviLiaOsTypes.OS_LINUX, "/usr/bin", "cat");
                base.RunSyncronized();
                Value = base.GetAnyOutput().Trim().Split(' ')[0];
            }

            public override void PostRun()
            {
                //NOP
            }

            public override void PreRun()
            {
                //NOP
            }

            /// <summary>
            /// A non-zero exit code becomes an IOException, which FindSystemID catches to try the
            /// temp-file fallback. The using disposes the helper either way.
            /// </summary>
            public static string GetValue(ILogger<HashMachineId> logger)
            {
                using HashMachineId hashMachineId = new HashMachineId(logger);
                if (hashMachineId.GetExitCode() == 0)//0=success
                {
                    return hashMachineId.Value;
                }
                else
                {
                    throw new IOException("Can't access product_uuid file, you need to be root when running this tool");
                }

            }
        }
    }
}
