/*
 * Decides when one janitor SQL script is due, based on its filename prefix. Names must look like
 * "onstart_x.sql", "daily_x.sql", "hourly_x.sql" or "custom_<minutes>_x.sql"; any other name makes
 * the constructor throw. The last run time is kept in "lastrun_<filename>" in the temp folder and
 * saved after each success. After a success, IsDue waits the interval, and onstart never reruns in
 * the same instance. Otherwise it retries every 120 seconds. IsDue stamps LastRun when it returns
 * true.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Bifrost
{
    public class ScriptRunState
    {
        public enum ScriptTypes
        {
            ONSTART = 0,
            DAILY = 1,
            HOURLY = 2,
            CUSTOM = 3
        }
        /// <summary>
        /// Maps each prefix to minutes: -1 means run once, and custom's 0 is replaced by the number
        /// parsed from the name.
        /// </summary>
        private readonly Dictionary<string, int> PrefixIntervals = new Dictionary<string, int>();
        private readonly ILogger _logger;
        private readonly string Fullpath;
        private readonly string Filename;

        public ScriptTypes ScriptType;
        private bool WasLastRunSuccess;
        /// <summary>
        /// Placeholder only; the constructor's LoadLastRunFromFile always replaces it.
        /// </summary>
        private DateTime LastRun = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public readonly int IntervalInMinutes = -1;
        private string StateSaveFile;

        public ScriptRunState(string filename, ILogger logger)
        {
            _logger = logger;

            PrefixIntervals.Add("onstart", -1);
            PrefixIntervals.Add("daily", 60 * 24);
            PrefixIntervals.Add("hourly", 60);
            PrefixIntervals.Add("custom", 0);
            // string.Join yields "onstart_, daily_, hourly_, custom" for the listed prefixes.
            string errormessage = "Wrong filename on sql scripts (" + filename + "), use filename prefix: " + string.Join("_, ", PrefixIntervals.Keys);
            Fullpath = filename;
            Filename = Path.GetFileName(Fullpath);
            StateSaveFile = Path.Combine(Path.GetTempPath(),"lastrun_" + Filename );

            // "daily_cleanup.sql" splits into "daily" and "cleanup.sql". A name without '_'
            // throws. "custom_15.sql" throws because "15.sql" fails to parse, while
            // "custom_15_x.sql" gives 15.
            var fileNameparts = Filename.Split('_');
            if (fileNameparts.Length <= 1)
            {
                throw new Exception(errormessage);
            }
            var operationprefix = fileNameparts[0].ToLowerInvariant();
            // IntervalInMinutes is still -1 here, so with no state file the written time is now
            // minus 9 minutes; the second call at the end then finds that file and reads it back.
            LoadLastRunFromFile();
            if (PrefixIntervals.ContainsKey(operationprefix))
            {
                switch (operationprefix)
                {
                    case "custom":
                        ScriptType = ScriptTypes.CUSTOM;
                        if (int.TryParse(fileNameparts[1], out var customInterval))
                        {
                            IntervalInMinutes = customInterval;
                        }
                        else
                        {
                            throw new Exception(errormessage);
                        }
                        break;

                    case "daily":
                        ScriptType = ScriptTypes.DAILY;
                        IntervalInMinutes = PrefixIntervals[operationprefix];
                        break;

                    case "hourly":
                        ScriptType = ScriptTypes.HOURLY;
                        IntervalInMinutes = PrefixIntervals[operationprefix];
                        break;

                    case "onstart":
                        ScriptType = ScriptTypes.ONSTART;
                        IntervalInMinutes = PrefixIntervals[operationprefix];
                        break;
                    default:
                        throw new Exception(errormessage);
                }
            }
            else
            {
                throw new Exception(errormessage);
            }
            LoadLastRunFromFile();
        }

        public void SetFailed()
        {
            // Not saved, so a restart keeps the last successful time on disk.
            WasLastRunSuccess = false;
        }

        public void SetSuccess()
        {
            WasLastRunSuccess = true;
            // Saves the LastRun that IsDue stamped when this run began, so the next interval
            // counts from the start of the run.
            SaveLastRunToFile();
        }

        public void LoadLastRunFromFile()
        {
            if (File.Exists(StateSaveFile))
            {
                try
                {
                    string lastRunString = File.ReadAllText(StateSaveFile).Trim();
                    // TryParse writes LastRun directly. Unreadable text falls back to 30 seconds
                    // ago and rewrites the file, as does a read error below.
                    if (!DateTime.TryParse(lastRunString, out  LastRun))
                    {
                        LastRun = DateTime.UtcNow.AddSeconds(-30);
                        File.WriteAllText(StateSaveFile, LastRun.ToString());
                    }
                }
                catch (Exception)
                {
                    LastRun = DateTime.UtcNow.AddSeconds(-30);
                    File.WriteAllText(StateSaveFile, LastRun.ToString());
                }                
            }
            else
            {
                // Places the last run one interval plus 10 minutes in the past and writes it to
                // the file.
                LastRun = DateTime.UtcNow.AddMinutes(IntervalInMinutes*-1).AddMinutes(-10);
                File.WriteAllText(StateSaveFile, LastRun.ToString());
            }
        }

        public void SaveLastRunToFile()
           
        {
            File.WriteAllText(StateSaveFile, LastRun.ToString());
        }

        public bool IsDue()
        {
            // WasLastRunSuccess starts false in each new instance, so the first check always uses
            // the 120-second rule. A script whose file time is over 2 minutes old runs at once,
            // including onstart scripts after a process restart.
            if (WasLastRunSuccess)
            {
                if (IntervalInMinutes == -1)//with -1 minutes it is for onstart only and will not run again
                {
                    return false;
                }
                else if (LastRun.AddMinutes(IntervalInMinutes) < DateTime.UtcNow)
                {
                    _logger.JalviviaInformation($"{Filename} (Interval: {IntervalInMinutes} minutes) Is due to run");
                    // A custom interval of 0 makes this branch true on almost every pass after a
                    // success.
                    LastRun = DateTime.UtcNow;
                    return true;
                }
                return false;
            } 
           else
            {
                // Used before any success and after failures: at most one attempt per 120 seconds.
                if (LastRun.AddSeconds(120) < DateTime.UtcNow)
                {
                    _logger.JalviviaInformation($"{Filename} (Interval: {IntervalInMinutes} minutes) Is due to run");
                    LastRun = DateTime.UtcNow;
                    return true;
                }
                return false;
            }

        }
    }
}
