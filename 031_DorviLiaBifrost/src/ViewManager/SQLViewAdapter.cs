/*
 * Keeps a registered list of PostgreSQL views and materialized views in step with their
 * definitions, and refreshes them on schedules from a background worker loop. Views are registered
 * with AddViewObject. Each pass of WorkerLoop first waits for the database to initialise. Until
 * the views are marked valid, it compares stored schema checksums and existing objects, and drops
 * and recreates the whole list when anything differs. After that, each pass refreshes the views
 * whose schedule is due. Advanced config changes can override refresh intervals through per-view
 * config keys.
 */
using Microsoft.Extensions.Logging;

using Npgsql;

using NpgsqlTypes;

using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Bifrost.SkynetDataAdapter;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Bifrost.ViewManager
{
    public class SQLViewAdapter : RunAsThread, IConfigChangeHandler
    {

        /// <summary>
        /// Order matters: CreateAllMatView builds views in registration order and DropAllMatView
        /// drops them in reverse. Names are unique because AddViewObject skips duplicates.
        /// </summary>
        private List<SQLMatViewObject> ViewList = new ();
        public IConfigReader ConfigReader { get; }

        /// <summary>
        /// Stays false until PostgresIO.Init succeeds, and until then a worker pass does nothing
        /// else.
        /// </summary>
        private bool IsPostgresReady = false;

        /// <summary>
        /// Once set true by a successful check, WorkerLoop never repeats the change/missing check
        /// and only refreshes.
        /// </summary>
        public bool IsViewsValid = false;

        /// <summary>
        /// Passed into GetCreateSQLQuery, so the owner is part of the query text that is
        /// checksummed and compared.
        /// </summary>
        private readonly string ViewOwner = PostgresAPI.GrafanaUsername;

        private readonly PostgresAPI PostgresIO;

        public SQLViewAdapter(
            ILogger<SQLViewAdapter> logger,
            BootstrapPersistentData bootstrap,
            PostgresAPI postgresAPI,
            IConfigReader configReader,
            BifrostStartupOptions startupOptions)
            : base(
                 logger,
                "SQLViewAdapter",
                 loopDelayInSeconds: 5,
                 syslogErrors: false)
        {
            ConfigReader = configReader;
            // Registering here means Changed is called with later configuration updates.
            ConfigReader.AddChangeHandler(this);
            PostgresIO = postgresAPI;

            if (startupOptions.ResetOnStart)
            {
                _logger.JalviviaInformation("Forcing recreate of view");
                DropAllMatView();
                _logger.JalviviaInformation("Dropping views done, continue");
            }
        }

        public void StartConfigReader()
        {
            ConfigReader.Start();
        }

        public void Start()
        {
            Resume();
        }

        /// <summary>
        /// Compares each view's current create query against the checksum stored by
        /// CreateAllMatView through UpsertSchemaChecksum, and stops at the first difference.
        /// </summary>
        public bool IsAnyViewChanged()
        {
            foreach (SQLMatViewObject matobj in ViewList)
            {
                if (PostgresIO.IsTableSchemaChanged(matobj.Name, matobj.GetCreateSQLQuery(ViewOwner)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first object registered under a name wins; a later object with the same name is
        /// ignored even if its definition differs.
        /// </summary>
        public void AddViewObject(SQLMatViewObject obj)
        {
            foreach (SQLMatViewObject matobj in ViewList)
            {
                if (matobj.Name == obj.Name)
                {
                    return;//already added
                }
            }
            ViewList.Add(obj);
        }

        /// <summary>
        /// Matches by name, so obj only needs the right Name, not the same instance.
        /// </summary>
        public void OverrideRefreshRate(SQLMatViewObject obj, int RefreshRate)
        {
            foreach (SQLMatViewObject matobj in ViewList)
            {
                if (matobj.Name == obj.Name)
                {
                    matobj.RefreshIntervalSeconds = RefreshRate;
                }
            }
        }

        /// <summary>
        /// Drops from a reversed working copy so later-registered views, which may depend on
        /// earlier ones, go first. The loop runs until every entry has been removed. Any exception,
        /// including the one from LogAndThrowException, is logged here and gives false.
        /// </summary>
        public bool DropAllMatView()
        {
            try
            {
                List<SQLMatViewObject> matobjectsreversearray = ViewList.AsEnumerable().Reverse().ToList();

                int x = 0;
                while (matobjectsreversearray.Count != 0)
                {
                    SQLMatViewObject view = matobjectsreversearray[x];

                    // The second statement is the counterpart type, used when the object in the
                    // database is the other kind.
                    string dropquery = view.IsMateralized ? "DROP MATERIALIZED VIEW IF EXISTS" : "DROP VIEW IF EXISTS";
                    string otherdropquery = view.IsMateralized ? "DROP VIEW IF EXISTS" : "DROP MATERIALIZED VIEW IF EXISTS";

                    string output = tryToDropView(view, dropquery);

                    // Per the inline comments, "0000" means the statement ran without error.
                    if (output == "0000")//no error, done with this view
                    {
                        // Restarting at 0 retries entries that failed earlier, since the view that
                        // blocked them may now be gone.
                        x = removeObjectFromWorkingListAndStartAtBeginning(matobjectsreversearray, x);
                        continue;
                    }
                    else if (output == "42809")//wrong type of object
                    {
                        _logger.JalviviaInformation("Old view detected, upgrading.");
                        output = tryToDropView(view, otherdropquery);//try to drop the counterpart type instead
                        if (output == "0000")//no error, done with this view
                        {
                            x = removeObjectFromWorkingListAndStartAtBeginning(matobjectsreversearray, x);
                            continue;
                        }
                        else
                        {
                            LogAndThrowException(view);//unable to drop it any way
                        }
                    }
                    // Reached for any other error code. With working copy [C,B,A], a failure on C
                    // moves to B, and a success on B then restarts at C.
                    x = TryNextInListViewTohandlDependencies(x, matobjectsreversearray);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "DropAllMatView error");
                return false;
            }
        }

        /// <summary>
        /// The thrown exception is caught by DropAllMatView's catch, which turns it into a false
        /// result.
        /// </summary>
        private void LogAndThrowException(SQLMatViewObject view)
        {
            string message = "We failed removing old view (" + view.Name + ") despite trying both maternalized view and view.";
            _logger.JalviviaInformation(message);
            throw new Exception(message);
        }

        private static int removeObjectFromWorkingListAndStartAtBeginning(List<SQLMatViewObject> matobjectsreversearray, int x)
        {
            matobjectsreversearray.RemoveAt(x);
            return 0;
        }

        private string tryToDropView(SQLMatViewObject view, string dropquery)
        {
            // IF EXISTS lets a missing view count as dropped, and CASCADE also removes objects
            // that depend on it.
            return PostgresIO.RunNoneQuery_silent($"{dropquery} {view.Schema}.{view.Name} CASCADE;", out int rowsAffected, null, true);
        }

        /// <summary>
        /// Wraps around at the end: with 3 entries, x goes from 2 to 3 and then back to 0.
        /// </summary>
        private int TryNextInListViewTohandlDependencies(int x, List<SQLMatViewObject> matobjectsreversearray)
        {
            x++;//some issues could be that this object is needed by another object, in that case we should try the next,
                //to solve dependency issues, it will bubble up
            if (x == matobjectsreversearray.Count)
            {
                x = 0;
            }
            return x;
        }

        /// <summary>
        /// The checksum is stored right after each create. An exception stops the remaining views
        /// and returns false.
        /// </summary>
        public bool CreateAllMatView()
        {
            try
            {
                foreach (SQLMatViewObject matobj in ViewList)
                {
                    PostgresIO.RunNoneQuery_silent(matobj.GetCreateSQLQuery(ViewOwner), out int rowsAffected, null, true);
                    PostgresIO.UpsertSchemaChecksum(matobj.Name, matobj.GetCreateSQLQuery(ViewOwner));
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Failed when trying to create a collection of materialized views");
                return false;
            }
        }

        /// <summary>
        /// Exceptions are not caught here; WorkerLoop catches them.
        /// </summary>
        public void RefreshMatView(SQLMatViewObject obj)
        {
            PostgresIO.RunNoneQuery_silent(obj.GetRefreshSQLQuery, out int rowsAffected, null, false);
        }

        /// <summary>
        /// The "matview" or "view" variant tells IsAllMatViewCreated which kind of object to look
        /// for under each schema and name.
        /// </summary>
        public bool IsAnyViewMissing()
        {
            List<PostgresAPI.PostgresViewObject> matobjects = [];
            foreach (SQLMatViewObject matobj in ViewList)
            {
                matobjects.Add(new PostgresAPI.PostgresViewObject(matobj.Schema, matobj.Name)
                {
                    Variant = matobj.IsMateralized ? "matview" : "view"
                });
            }
            return PostgresIO.IsAllMatViewCreated(matobjects) == false;
        }

        protected override void WorkerLoop()
        {
            if (IsPostgresReady == false)
            {
                IsPostgresReady = PostgresIO.Init();//just a good practise to not spam on startup
                return;
            }

            if (IsViewsValid == false)
            {
                bool dropok = true;
                bool createdok = true;
                // The || short-circuits, so existence is only checked when no definition changed.
                // If neither holds, both flags stay true and the list is marked valid without
                // touching the database.
                if (IsAnyViewChanged() ||
                    IsAnyViewMissing())//if any object changed or view does not exists
                {
                    dropok = DropAllMatView();
                    createdok = CreateAllMatView();//drop and or create
                }

                if (dropok && createdok)
                {
                    IsViewsValid = true;
                }
                else
                {
                    // Leaves IsViewsValid false so the next pass repeats the whole check and
                    // rebuild.
                    return;
                }
            }

            // Collects the views refreshed successfully so their durations are logged after the
            // loop.
            List<SQLMatViewObject> sQLMatViewObjects = [];
            foreach (SQLMatViewObject obj in ViewList)
            {
                bool refresh = false;

                if (obj.ScheduleType == SQLMatViewObject.StaticSchedule.IntervalBased)
                {
                    // For example, with LastRefresh 10:00:00 and an interval of 300, the view is
                    // due after 10:05:00 UTC.
                    if (DateTime.UtcNow > obj.Stats.LastRefresh.AddSeconds(obj.RefreshIntervalSeconds))
                    {
                        refresh = true;
                    }
                }
                else if (obj.ScheduleType == SQLMatViewObject.StaticSchedule.EveryMondayMidnightUTC)
                {
                    // DayOfWeek counts Sunday as 0. On a Wednesday (3), this subtracts 3 days and
                    // takes that date's 00:00 UTC, so a refresh is due if the last one came before
                    // that point.
                    if (obj.Stats.LastRefresh <
                        DateTime.UtcNow.AddDays(-1 * (int)DateTime.UtcNow.DayOfWeek).Date)
                    {
                        refresh = true;
                    }
                }
                else if (obj.ScheduleType == SQLMatViewObject.StaticSchedule.EveryMidnightUTC)
                {
                    // Due once the last refresh is earlier than today's 00:00 UTC.
                    if (obj.Stats.LastRefresh <
                        DateTime.UtcNow.Date)
                    {
                        refresh = true;
                    }
                }

                if (obj.RefreshIntervalSeconds == 0)//if it is 0, then it can never refresh, no matter the schedule
                {
                    refresh = false;
                }

                if (refresh)
                {
                    try
                    {
                        // LastRefresh is only updated after a successful refresh, so a failed view
                        // stays due on the next pass.
                        DateTime start = DateTime.UtcNow;
                        RefreshMatView(obj);//refresh
                        obj.Stats.LastRefresh = DateTime.UtcNow;
                        obj.Stats.LastRunDurationSecons = (DateTime.UtcNow - start).TotalSeconds;
                        sQLMatViewObjects.Add(obj);

                    }
                    catch (Exception ex)
                    {
                        // The error is swallowed. The schedule is unchanged, so the refresh is
                        // tried again on a later pass.
                        string message = ex.Message;
                        //we don't need to throw an alarm, it's not critical, but we don't need to spam the hell away either, we can try a bit other time
                    }
                }
            }

            foreach (SQLMatViewObject obj in sQLMatViewObjects)
            {
                _logger.JalviviaInformation($"Done executing MatView {obj.Schema}.{obj.Name}, took: {obj.Stats.LastRunDurationSecons} sec");
            }
        }

        protected override void InnerTermination()
        {
            // Stops the reader started by StartConfigReader when the worker thread terminates.
            ConfigReader.Stop();
        }

        /// <summary>
        /// Returns true on every path. Only AdvancedConfigChanged triggers any work.
        /// </summary>
        public bool Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds)
        {
            if (!changedIds.Contains(ConfigIds.AdvancedConfigChanged))
            {
                return true;
            }

            // Several views may share one override key, so each distinct key is read once.
            foreach (string key in ViewList.Select(x => x.RefreshIntervalOverrideConfigKey).Where(x => !string.IsNullOrEmpty(x)).Distinct())
            {
                // A missing, non-numeric or non-positive value leaves overrideInterval at or below
                // 0, and the current intervals stay. For example, 15 becomes 900 seconds below.
                int.TryParse(configurationSet.GetSingleAdvancedconfigvalue(key)?.Name, out int overrideInterval);
                if (overrideInterval > 0)
                {
                    IEnumerable<SQLMatViewObject> viewsToUpdate = ViewList.Where(x => x.RefreshIntervalOverrideConfigKey == key);
                    _logger.JalviviaDebug($"Using refresh interval override {overrideInterval} for {string.Join(", ", viewsToUpdate.Select(x => x.Name))}");
                    foreach (SQLMatViewObject view in viewsToUpdate)
                    {
                        view.RefreshIntervalSeconds = overrideInterval * 60; // config is in minutes, we're using seconds
                    }
                }
            }

            return true;
        }
    }
}
