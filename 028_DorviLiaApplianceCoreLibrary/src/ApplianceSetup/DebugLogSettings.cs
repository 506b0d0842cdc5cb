/*
 * Removes the debug flag file under the filesystem root once it is older than a configured number
 * of minutes. GetDebugsettingsFromConfig reads that lifetime from advanced config, defaulting to
 * 1440 minutes and returning -1 when debug is set to stay on. AutoremoveOldDebugFlagFiles takes
 * that number and deletes the file only when it is positive, the process is not in development
 * mode, debug is on and the file exists.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Core.Library.Appliance;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.IO;
using Npgsql;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    public static class DebugLogSettings
    {
        /// <summary>
        /// Root of the drive holding the current directory, "/" on Linux.
        /// </summary>
        static readonly string rootDir = Directory.GetDirectoryRoot(Directory.GetCurrentDirectory());
        static readonly string debugFile = "debug";

        /// <summary>
        /// With root "/", this resolves to "/usr/local/etc/dorvilia/debug".
        /// </summary>
        static readonly string debugFullPath = Path.Combine(rootDir, "usr", "local", "etc", "dorvilia", debugFile);

        /// <summary>
        /// A TTL of 0 or -1 (the always-on result) skips deletion, and read-only files are kept.
        /// Errors are printed to the console and swallowed, so a failure never reaches the caller.
        /// </summary>
        public static void AutoremoveOldDebugFlagFiles(int debugfileTTL,  ILogger logger)
        {
            try
            {
                if (debugfileTTL > 0 && IsNotInDevelopmentAndDebugIsEnabled())
                {
                    var _info = new FileInfo(debugFullPath);
                    if (!_info.IsReadOnly && checkIfwShouldRemoveFilebasedOnTimestamp(debugfileTTL, _info))
                    {
                        removeDebugFlagFile();
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception in autoremoveOldDebugFlagFile:{ex}");
            }

        }
        private static bool IsNotInDevelopmentAndDebugIsEnabled()
        {
            var inDevelopment = Basic.IsInDevelopmentMode();
            var inDebugMode = Basic.IsInDebug();

            if (!inDevelopment && inDebugMode && System.IO.File.Exists(debugFullPath))
            {
                return true;
            }
            return false;
        }
        private static bool checkIfwShouldRemoveFilebasedOnTimestamp(int debugfileTTL, FileInfo _info)
        {
            var fileCreationTimeUTC = _info.CreationTimeUtc;
            // The cutoff is now minus the TTL; with a TTL of 60 and a file created 90 minutes ago,
            // the creation time lies before the cutoff, so the file is removed.
            var now = DateTime.UtcNow.AddMinutes((-debugfileTTL));

            if (fileCreationTimeUTC < now)
            {
                return true;
            }
            return false;
        }

        private static void removeDebugFlagFile()
        {
            System.IO.File.Delete(debugFullPath);
            Console.WriteLine("Autodeleted: " + debugFullPath);
        }

        public static int GetDebugsettingsFromConfig(IConfigReader configReader, ILogger logger)
        {
            // default to 1 day(1440 minutes)
            int debugSetting = 1440;
            try
            {
                ChangedConfigurationSet initialConfig = configReader.GetConfigDirect();
                if (initialConfig != null)
                {

                    // Always-on takes priority over any TTL and is reported as -1.
                    if (GetDebugPermanentOn(initialConfig,logger) == false)
                    {
                        int cfgDebug;
                        // A missing or non-numeric value parses to 0 and keeps the 1440 default;
                        // only positive values replace it.
                        int.TryParse(GetDebugTTLFromAdvancedConfig(initialConfig),out cfgDebug );
                        if (cfgDebug > 0) {
                            debugSetting = cfgDebug;
                        } 

                        // Only a value other than the default is logged.
                        if (debugSetting != 1440)
                        {
                            logger.JalviviaDebug($"suit.debug.off.after.minutes: {debugSetting} minutes. ");
                        }
                    } else
                    {
                        debugSetting = -1;
                    }
                }
            }
            catch (PostgresException pgex) when (pgex.SqlState == "57P01")
            {
                // Connection terminated by admin_shutdown (usually restart offline mode)
                logger.JalviviaWarning($"Failed getting debugsettings from advanced config (SqlState 57P01). Assume default value ({debugSetting}).");
            }
            catch (Exception e)
            {
                // Any other failure, including other database errors, also returns the value held
                // so far, normally 1440.
                logger.JalviviaWarning(e, $"Failed getting debugsettings from advanced config. Assume default value ({debugSetting}).");
            }
            return debugSetting;
        }

        private static string GetDebugTTLFromAdvancedConfig(ChangedConfigurationSet initialConfig)
        {
            // The setting is read from the Name property of the returned entry; an absent entry or
            // an empty Name yields an empty string.
            var variable = initialConfig.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Suite.SuiteDebugOffAfterMinutes);
            if (variable != null && !string.IsNullOrEmpty(variable.Name))
            {
                return variable.Name;
            }
            return string.Empty;
        }

        private static bool GetDebugPermanentOn(ChangedConfigurationSet initialConfig, ILogger logger)
        {
            var variable = initialConfig.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Suite.SuiteDebugAlwaysOn);
            if (variable != null && !string.IsNullOrEmpty(variable.Name))
            {
                logger.JalviviaInformation("suit.debug.always.on: " + variable.Name);
                bool cfgDebugAlwaysOn;
                // Only text that bool.TryParse reads as true, such as "True" or "true", turns
                // always-on on; unparsable text counts as false.
                return bool.TryParse(variable.Name, out cfgDebugAlwaysOn) && cfgDebugAlwaysOn;
            }
            return false;
        }
    }
}
