using System;
using System.IO;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot;

public static class SystemModes
{
    /// <summary>
    /// A switch that is on while a named file exists in the temp directory.
    /// </summary>
    public class FileTriggerObject
    {
        private bool _IsEnabled;

        /// <summary>
        /// Starts at the minimum value so the first call always checks the file.
        /// </summary>
        private DateTime _LastCached = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        private readonly object _LockObject = new object();

        public readonly string TriggerFilePath;

        public FileTriggerObject(string filename)
        {
            TriggerFilePath = Path.Combine(Path.GetTempPath(), filename);
        }

        public bool IsEnabled()
        {
            // The lock keeps the cached flag and its timestamp consistent across threads.
            lock (_LockObject)
            {
                // The file is re-checked at most every five seconds, and the cached result is
                // returned in between. Creating or deleting the file can therefore take up to five
                // seconds to take effect.
                if (_LastCached.AddSeconds(5.0) < DateTime.UtcNow)
                {
                    bool flag = File.Exists(TriggerFilePath);
                    _LastCached = DateTime.UtcNow;
                    if (flag)
                    {
                        _IsEnabled = true;
                        return true;
                    }

                    _IsEnabled = false;
                    return false;
                }

                return _IsEnabled;
            }
        }
    }

    /// <summary>
    /// The development mode file trigger.  When <see cref="P:DorviLia.Appliance.Core.Library.Deployer.Configbot.SystemModes.FileTriggerObject.TriggerFilePath" /> exists, the development mode is enabled,
    /// Runtime behavior can be adjusted by checking <see cref="M:DorviLia.Appliance.Core.Library.Deployer.Configbot.SystemModes.FileTriggerObject.IsEnabled" />.
    /// </summary>
    public static FileTriggerObject DevelopmentMode = new FileTriggerObject("development_mode");

    /// <summary>
    /// The Grafana development mode file trigger.  When <see cref="P:DorviLia.Appliance.Core.Library.Deployer.Configbot.SystemModes.FileTriggerObject.TriggerFilePath" /> exists, the development mode is enabled,
    /// Runtime behavior can be adjusted by checking <see cref="M:DorviLia.Appliance.Core.Library.Deployer.Configbot.SystemModes.FileTriggerObject.IsEnabled" />.
    /// </summary>
    public static FileTriggerObject GrafanaDevelopmentMode = new FileTriggerObject("grafana_development_mode");
}
