/*
 * Reads and writes the synergyconfig tables with Dapper: live config rows grouped into sections,
 * pages and applications, and configuration sets that snapshot every live value. Most methods open
 * their own connection from the injected factory. The loaders nest by calling one another:
 * GetAllApplications calls GetAllPages, which calls GetSectionsByPage, which calls GetSection once
 * per section. Loaders stamp rows with the database's UTC time as dataFreshness. UpdateConfigs and
 * the GetConfigsNotUpdated methods compare that stamp with lastUpdated to detect edits saved by
 * someone else in between. Sets are created, published and restored by copying values between
 * config and configurationsetdata, and ImportData rewrites all values inside one TransactionScope.
 */
using Dapper;
using System.Text;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Appliance.Core.Library;
using Microsoft.Extensions.Logging;
using System.Transactions;
using DorviLia.Config.Library.Utils;
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using System.Data;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using Newtonsoft.Json.Linq;
using DorviLia.Appliance.Core.Library.Config;
using ConnectionsHelper = DorviLia.Config.Library.Utils.ConnectionsHelper;

namespace DorviLia.Config.Library.DB
{
    public partial class DbHandler : IDbHandler
    {

        /// <summary>
        /// Source of connections; the plain methods dispose what it returns through using, and the
        /// transactional ones hand it to the Execute extension together with the optional
        /// transaction.
        /// </summary>
        private readonly IDbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Used by ImportData and ResetConfig for progress and error logging.
        /// </summary>
        private readonly ILogger<DbHandler> _logger;

        public DbHandler(IDbConnectionFactory dbConnectionFactory, ILogger<DbHandler> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
        }

        public void ChangeConfigSectionPage(int configSectionId, int pageId)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Moves a section to another page; an unknown configSectionId updates no rows and
            // raises nothing.
            db.Execute("UPDATE synergyconfig.configsection set pageid = @pageid WHERE configsectionid = @configsectionid", new { pageid = pageId, configsectionid = configSectionId });
        }

        public async Task<int> UpdateConfigById(int id, string value)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Writes the value without touching lastUpdated, so the freshness checks in
            // UpdateConfigs and GetConfigsNotUpdated do not see this as a newer save. Returns the
            // affected row count, which is 0 for an unknown id. The value is cast to jsonb, so it
            // must be valid JSON text.
            return await db.ExecuteAsync(
                        "UPDATE synergyconfig.Config SET value=@Value::jsonb WHERE ConfigId=@ConfigId",
                        new { ConfigId = id, Value = value });
        }

        /// <summary>
        /// Updates the values of the given configs in the database where they have not been changed since they were loaded
        /// </summary>
        /// <param name="configs">The configs to be updated</param>
        /// <returns>List of Config objects that were updated</returns>
        public async Task<List<Config.Library.Models.DatabaseModels.Config>> UpdateConfigs(List<Config.Library.Models.DatabaseModels.Config> configs, IDbTransaction? transaction = null)
        {
            // Cleaning happens before the transaction and rewrites Value on the caller's own
            // objects, so callers see the cleaned text even for rows that are not updated.
            foreach (Config.Library.Models.DatabaseModels.Config config in configs)
            {
                if (config.HasValue)
                {
                    config.Value = Utils.StringCleanup.CleanString(config.Value);
                }
            }

            // One UPDATE per config through the transaction.Execute extension; only configs whose
            // UPDATE matched a row are returned.
            return await transaction.Execute(_dbConnectionFactory, async db =>
            {
                var configsUpdated = new List<Config.Library.Models.DatabaseModels.Config> { };

                foreach (Config.Library.Models.DatabaseModels.Config config in configs)
                {
                    // Optimistic check: the row is written only if nobody saved it after this
                    // caller loaded it (lastUpdated earlier than DataFreshness, or never set) and
                    // the value really changes. Example: the row is loaded at 10:00:00 and another
                    // user saves at 10:00:05; 10:00:05 < 10:00:00 fails, no row is returned,
                    // updated is null and the config is left out. An identical value also matches
                    // nothing, so it neither bumps lastUpdated nor appears in the result.
                    DateTime? updated = await db.QuerySingleOrDefaultAsync<DateTime?>("UPDATE synergyconfig.Config\nSET value=@Value::jsonb, lastUpdated = now() at time zone 'utc'\nWHERE ConfigId=@ConfigId and (lastUpdated < @dataFreshness or lastUpdated is null) and (value is null or value <> @Value::jsonb)\nRETURNING lastUpdated", new { ConfigId = config.ConfigId, Value = config.Value, dataFreshness = config.DataFreshness });
                    // when config is being updated by another user, lastUpdated will be changed ahead of dataFreshness by a few ms, 
                    // therefore following dataFreshness ensures the users are aware
                    if (updated.HasValue)
                    {
                        // Moving DataFreshness just past the new lastUpdated lets the same caller
                        // save again. With lastUpdated at 10:00:07.123 the stamp becomes
                        // 10:00:07.124, so lastUpdated < dataFreshness holds on the next call.
                        config.DataFreshness = updated.Value.AddMilliseconds(1);
                        configsUpdated.Add(config);
                    }
                }

                return configsUpdated;
            });
        }

        public async Task<List<ConfigSection>> SearchForSections(string searchString)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();

            // Wrapping the text in % gives a substring match; any % or _ the user types also acts
            // as a LIKE wildcard.
            searchString = $"%{searchString}%";
            // DISTINCT collapses sections that matched through several configs into one row. The
            // match is on label, and each matching section then gets all of its configs, not only
            // the ones that matched.
            var temp = await db.QueryAsync<ConfigSection>("SELECT distinct cs.configsectionid, cs.title, cs.pageid FROM synergyconfig.configsection as cs JOIN synergyconfig.config as co on cs.configsectionid = co.configsectionid WHERE LOWER(label) like LOWER(@searchString)", new { searchString });

            foreach (var cs in temp)
            {
                // Adds one query per section, each on a new connection opened by GetSection.
                // Dapper buffers QueryAsync results, so the Configs set here survive the ToList
                // below.
                cs.Configs = await GetSection(cs.ConfigSectionId);
            }

            return temp.ToList();
        }

        public async Task<List<Config.Library.Models.DatabaseModels.Config>> GetSection(int id)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // dataFreshness is the database's UTC time at read. UpdateConfigs and
            // GetConfigsNotUpdated later compare this stamp with lastUpdated. Configs come back in
            // orderIndex order.
            return (await db.QueryAsync<Config.Library.Models.DatabaseModels.Config>("SELECT configid, label, type, orderindex, required, selectoptions, helptext, regexvalidation, lastupdated, value, defaultvalue, now() at time zone 'utc' as dataFreshness FROM synergyconfig.config WHERE ConfigSectionId=@ConfigSectionId ORDER BY orderIndex asc", new { ConfigSectionId = id })).ToList();
        }

        public async Task<string> GetConfigValue(int id)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // A missing row and a null value both give null here, and both end up as an empty
            // string.
            var config = (await db.QueryAsync<string>("SELECT value FROM synergyconfig.config WHERE configid=@configid", new { configid = id })).FirstOrDefault();
            return config ?? string.Empty;
        }

        public async Task<List<ConfigSection>> GetSectionsByPage(int pageId)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Each section carries its own dataFreshness, which GetConfigsNotUpdatedBySection
            // applies to every config in that section.
            var configSections = await db.QueryAsync<ConfigSection>("SELECT configsectionid, title, now() at time zone 'utc' AS datafreshness FROM synergyconfig.configsection WHERE configsection.pageid=@PageId ORDER BY configsection.orderindex asc", new { PageId = pageId });

            foreach (var cs in configSections)
            {
                cs.Configs = await GetSection(cs.ConfigSectionId);
            }

            return configSections.ToList();
        }

        public async Task<List<ConfigSection>> GetAllSections()
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Every section regardless of page, in orderIndex order, with all columns of the
            // table.
            var configSections = await db.QueryAsync<ConfigSection>("SELECT * FROM synergyconfig.configsection ORDER BY orderIndex asc");

            foreach (var cs in configSections)
            {
                cs.Configs = await GetSection(cs.ConfigSectionId);
            }

            return configSections.ToList();
        }

        /// <summary>
        /// Checks a list of Config objects against the database to see if they have been updated since they
        /// were loaded, and returns those that have 
        /// </summary>
        /// <param name="configs">List of Config objects to check</param>
        /// <returns>List of Config objects that have been overwritten</returns>
        public async Task<List<Config.Library.Models.DatabaseModels.Config>> GetConfigsNotUpdated(List<Config.Library.Models.DatabaseModels.Config> configs, IDbTransaction? transaction = null)
        {
            // Filled inside the lambda and returned from it.
            var notOverwritten = new List<Config.Library.Models.DatabaseModels.Config>();

            return await transaction.Execute(_dbConnectionFactory, async db =>
            {
                foreach (Config.Library.Models.DatabaseModels.Config config in configs)
                {
                    // Matches only when the row was saved after this caller loaded it and now
                    // holds a different value. IS DISTINCT FROM treats null against a value as
                    // different and two nulls as equal. The returned object is the database row,
                    // with only id, label and a new dataFreshness, not the caller's config.
                    var config2 = await db.QueryAsync<Config.Library.Models.DatabaseModels.Config>("SELECT configId, label, now() at time zone 'utc' as dataFreshness FROM synergyconfig.config WHERE configId=@ConfigId and lastUpdated > @dataFreshness and value IS DISTINCT FROM @Value::jsonb", new { ConfigId = config.ConfigId, Value = config.Value, dataFreshness = config.DataFreshness });
                    if (config2.Any()) notOverwritten.Add(config2.First());
                }

                return notOverwritten;
            });
        }

        /// <summary>
        /// Checks all Configs within the List of ConfigSections against the database to see if they have been updated since they 
        /// were loaded, and returns those that have 
        /// </summary>
        /// <param name="configSections">List of Config Sections to check</param>
        /// <returns>List of Config objects that have been overwritten</returns>
        public async Task<List<Config.Library.Models.DatabaseModels.Config>> GetConfigsNotUpdatedBySection(List<ConfigSection> configSections)
        {
            var notOverwritten = new List<Config.Library.Models.DatabaseModels.Config>();
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();

            foreach (ConfigSection configSection in configSections)
            {
                foreach (Config.Library.Models.DatabaseModels.Config config in configSection.Configs)
                {
                    // Same check as GetConfigsNotUpdated, but using the section's dataFreshness.
                    // Because != gives null when either side is null, rows where either value is
                    // null are not reported here.
                    var config2 = await db.QueryAsync<Config.Library.Models.DatabaseModels.Config>("SELECT ConfigId, label FROM synergyconfig.config WHERE ConfigId=@ConfigId and lastUpdated > @dataFreshness and value != @Value::jsonb", new { ConfigId = config.ConfigId, Value = config.Value, dataFreshness = configSection.DataFreshness });
                    if (config2.Any()) notOverwritten.Add(config2.First());
                }
            }

            return notOverwritten;
        }

        public async Task<Page?> GetPage(int pageId)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            var temp = await db.QueryFirstOrDefaultAsync<Page>("SELECT PageId, PageTitle, applicationId FROM synergyconfig.Page WHERE pageId=@pageId", new { pageId });
            // A missing page returns null without loading any sections.
            if (temp != null)
            {
                temp.ConfigSections = await GetSectionsByPage(temp.PageId);
            }

            return temp;
        }

        //Get all enabled pages
        public async Task<List<Page>> GetAllPages(int applicationId, bool getSections)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Only enabled pages of the application, ordered by orderindex; isHidden is read but
            // not filtered on.
            var allPages = await db.QueryAsync<Page>("SELECT PageId, PageTitle, applicationId, isHidden FROM synergyconfig.Page WHERE applicationId=@ApplicationId AND enabled = true ORDER BY orderindex", new { ApplicationId = applicationId });
            // Passing false skips one GetSectionsByPage call per page, along with its nested
            // GetSection calls.
            if (getSections)
            {
                foreach (var page in allPages)
                {
                    page.ConfigSections = await GetSectionsByPage(page.PageId);
                }
            }

            return allPages.ToList();
        }

        //Get all pages, with no sections, regardless if enabled or not
        public async Task<List<Page>> GetAllPages()
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Includes disabled pages; isHidden is not selected, so it keeps its default.
            return (await db.QueryAsync<Page>("SELECT PageId, PageTitle, applicationId FROM synergyconfig.Page")).ToList();
        }

        public async Task<List<Application>> GetAllApplications()
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Applications with no enabled page are left out; each application's pages are then
            // loaded without sections.
            var temp = await db.QueryAsync<Application>("SELECT applicationid, applicationname FROM synergyconfig.application WHERE applicationid IN (SELECT applicationid from synergyconfig.page WHERE enabled = true) ORDER BY orderindex");
            foreach (var app in temp)
            {
                app.Pages = await GetAllPages(app.ApplicationId, false);
            }

            return temp.ToList();
        }

        public string GetApplicationOS(string applicationName)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();

            // Reads from the telvaro schema. The type match ignores case and takes the first row
            // if several match. Returns an empty string when none match.
            var operatingSystem = db.QueryFirstOrDefault<string>("SELECT operatingsystem FROM telvaro.services WHERE LOWER(type)=LOWER(@applicationname)", new { applicationname = applicationName });

            return operatingSystem ?? string.Empty;
        }

        //Get ONE configuration setting using it's ID from Config Table
        public async Task<Config.Library.Models.DatabaseModels.Config?> GetConfig(ConfigIds configId)
        {
            // Casts the enum to its int id and delegates.
            return await GetConfig((int)configId);
        }

        public async Task<Config.Library.Models.DatabaseModels.Config?> GetConfig(int configId)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();

            // A missing id yields a new empty Config rather than null, so this code never returns
            // null; an absent id shows up as a Config with default fields.
            return await db.QueryFirstOrDefaultAsync<Config.Library.Models.DatabaseModels.Config>("SELECT configid, label, type, required, orderindex, configsectionid, selectoptions, helptext, " +
                                                                                                                            "lastupdated, regexvalidation, value, defaultvalue FROM synergyconfig.Config WHERE configId = @configId;", new { configId }) ?? new Config.Library.Models.DatabaseModels.Config();
        }
        public async Task<List<Config.Library.Models.DatabaseModels.Config>> GetAllConfigs()
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Every config row, in no set order and without dataFreshness.
            return (await db.QueryAsync<Config.Library.Models.DatabaseModels.Config>("SELECT configid, label, type, required, orderindex, configsectionid, selectoptions, helptext, " +
                                                                                                                "lastupdated, regexvalidation, value, defaultvalue FROM synergyconfig.Config")).ToList();
        }

        public Task<int> CreateConfigurationSet(string label, IDbTransaction? transaction = null)
        {
            // Records empty strings as the creator and the trigger page.
            return CreateConfigurationSet(label, "", "", transaction);
        }

        public Task<int> CreateConfigurationSet(string label, string user, string triggeredFromPage, IDbTransaction? transaction = null)
        {
            return transaction.Execute(_dbConnectionFactory, async db =>
            {
                // RETURNING hands back the new set's id, which becomes the key of every snapshot
                // row below.
                var newId = await db.ExecuteScalarAsync<int>("insert into synergyconfig.configurationset (label, createdBy, triggeredFrom) VALUES (@label, @user, @triggeredFromPage) RETURNING configurationsetid;", new { label, user, triggeredFromPage });
                // Copies value and lastupdated of every config row into the snapshot. Config
                // metadata is not copied; it is read from synergyconfig.config when the snapshot is
                // queried.
                db.Query("insert into synergyconfig.configurationsetdata (configurationsetid, configid, value, lastupdated) select @configurationsetid, configid, value, lastupdated from synergyconfig.config", new { configurationsetid = newId }, buffered: true);
                // buffered: true on the insert above makes Dapper run it at once, so the snapshot
                // rows are written before the id is returned.
                return newId;
            });
        }

        public Config.Library.Models.DatabaseModels.Config GetConfigurationSetConfig(int configurationSetId, ConfigIds configId)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            var configIdInt = (int)configId;

            // Metadata comes from the live config row, while value and lastupdated come from the
            // snapshot. QueryFirst throws when the set has no row for this id.
            return db.QueryFirst<Config.Library.Models.DatabaseModels.Config>(@"SELECT c.configid, label, type, required, orderindex, configsectionid, selectoptions,
                        helptext, csd.lastupdated, regexvalidation, csd.value, defaultvalue FROM synergyconfig.configurationsetdata csd
                        join synergyconfig.config c on csd.configid = c.configid
                        where configurationsetid = @configurationSetId AND csd.configId = @intConfigId;", new { configurationSetId, intConfigId = configIdInt });
        }

        public Config.Library.Models.DatabaseModels.Config GetDeployedConfigurationSetConfig(ConfigIds configId)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            var configIdInt = (int)configId;
            // Reads from whichever set is marked published; PublishConfigurationSet clears the
            // flag on all others. When no set is published, or the published set has no row for
            // the id, an empty Config is returned.
            return db.Query<Config.Library.Models.DatabaseModels.Config>(@"SELECT c.configid, c.label, type, required, orderindex, configsectionid, selectoptions,
                                            helptext, csd.lastupdated, regexvalidation, csd.value, defaultvalue
                                            FROM synergyconfig.configurationsetdata csd
                                            join synergyconfig.configurationset cs on csd.configurationsetid = cs.configurationsetid
                                            join synergyconfig.config c on csd.configid = c.configid
                                            where cs.published = true AND csd.configId = @intConfigId;", new { intConfigId = configIdInt }).FirstOrDefault() ?? new Config.Library.Models.DatabaseModels.Config();
        }

        public List<Config.Library.Models.DatabaseModels.ConfigurationSet> GetConfigurationSets()
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // The first branch is a synthetic row for the live config: id 0, label Current, type
            // 0, with lastmodified set to the newest lastUpdated across all configs. The second
            // branch gives one row per saved set, with its newest snapshot lastupdated and type 1;
            // sets with no snapshot rows drop out through the inner join. Sorting by configsettype
            // and then by id descending puts Current first, followed by sets with the highest id
            // first.
            return db.Query<Config.Library.Models.DatabaseModels.ConfigurationSet>(
              @"
            (SELECT 0 as configurationsetid, 'Current' as label, null as published, null as created, null as lastpublished, MAX(lastupdated) as lastmodified,
 null as createdBy, null as triggeredFrom, 0 as configsettype
            from synergyconfig.config
            limit 1)

            union

            SELECT DISTINCT cs.configurationsetid, cs.label, cs.published, cs.created, cs.lastpublished, MAX(csd.lastupdated) as lastmodified, cs.createdBy, cs.triggeredFrom, 1 as configsettype
                                            FROM synergyconfig.configurationset as cs
                                            JOIN synergyconfig.configurationsetdata as csd on cs.configurationsetid=csd.configurationsetid
                                            GROUP BY(cs.configurationsetid)


										order by configsettype, configurationsetid desc;").ToList();
        }

        public async Task RestoreConfigurationSet(int configurationSetId, IDbTransaction? transaction = null)
        {
            await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // Copies snapshot values over live values matched by configid. Configs missing
                // from the snapshot keep their live value. lastUpdated is not changed, so the
                // freshness checks do not treat a restore as a newer save.
                await db.ExecuteAsync(
                        @"update synergyconfig.config
                        set value = synergyconfig.configurationsetdata.value
                        from synergyconfig.configurationsetdata
                        where synergyconfig.config.configid = synergyconfig.configurationsetdata.configid
                        and synergyconfig.configurationsetdata.configurationsetid = @configurationsetid",
                        new { configurationsetid = configurationSetId });
            });
        }

        public void RemoveConfigurationSet(int configurationsetId)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // The snapshot rows are deleted before the set row itself.
            db.Execute(@"DELETE from synergyconfig.configurationsetdata
                         WHERE configurationsetid = @configurationsetid",
                        new { configurationsetid = configurationsetId });
            db.Execute(@"DELETE from synergyconfig.configurationset
                         WHERE configurationsetid = @configurationsetid",
                        new { configurationsetid = configurationsetId });
        }

        public async Task PublishConfigurationSet(int configurationSetId, IDbTransaction? transaction = null)
        {

            await transaction.Execute(_dbConnectionFactory, async db =>
            {
                // One UPDATE covers every set: the target becomes the only published one and gets
                // a new lastpublished, while the rest are unpublished and keep their
                // lastpublished. An id that matches no set leaves every set unpublished.
                await db.ExecuteAsync(
                        @"update
                        synergyconfig.configurationset
                        set published =
                            case
                                when configurationsetid = @configurationSetId then true
                                else false
                            end,
                        lastpublished =
                            case
                                when configurationsetid = @configurationSetId then now() at time zone 'utc'
                            else
                                lastpublished
                            end", new { configurationSetId });
            });

            // Publishing also pushes the set's values into the live config, passing along the same
            // transaction argument.
            await RestoreConfigurationSet(configurationSetId, transaction);
        }

        public bool GetProxyOptions(ConfigIds configId)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // QueryFirst throws when the id has no row. A null value returns false; otherwise JSON
            // text such as true or false is parsed to a bool.
            var currentValue = db.QueryFirst<string>("SELECT value FROM synergyconfig.config WHERE configid = @configid", new { configId });
            if (currentValue == null)
                return false;
            return JsonConvert.DeserializeObject<bool>(currentValue);
        }

        //Gets the proxy details as a object
        public ProxyServerDetails GetProxyDetails()
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Fetches all four rows at once. Going by the mapping below, 1024 holds the address,
            // 1025 the port, 1026 the user name and 1027 the password.
            var proxyConfigs = db.Query<Config.Library.Models.DatabaseModels.Config>("SELECT configid, value FROM synergyconfig.config where configid in (1024, 1025, 1026, 1027)").ToList();

            var proxyDetails = new ProxyServerDetails();
            // Values are stored as JSON strings, so deserializing strips the quotes. First()
            // throws if row 1024, 1026 or 1027 is absent; an empty value just leaves the property
            // unset.
            if (!String.IsNullOrEmpty(proxyConfigs.Where(p => p.ConfigId == 1024).First().Value)) { proxyDetails.Address = JsonConvert.DeserializeObject<string>(proxyConfigs.Where(p => p.ConfigId == 1024).First().Value); }
            if (!String.IsNullOrEmpty(proxyConfigs.Where(p => p.ConfigId == 1026).First().Value)) { proxyDetails.Username = JsonConvert.DeserializeObject<string>(proxyConfigs.Where(p => p.ConfigId == 1026).First().Value); }
            // The password text goes through EncryptionHelper.tryDecrypt after JSON decoding.
            if (!String.IsNullOrEmpty(proxyConfigs.Where(p => p.ConfigId == 1027).First().Value)) { proxyDetails.Password = EncryptionHelper.tryDecrypt(JsonConvert.DeserializeObject<string>((proxyConfigs.Where(p => p.ConfigId == 1027).First().Value) ?? string.Empty)); }

            // Only the port tolerates a missing row or a non-numeric value. A stored "8080" in
            // quotes deserializes to 8080, while anything int.TryParse rejects leaves Port at its
            // default.
            var portConfig = proxyConfigs.FirstOrDefault(p => p.ConfigId == 1025);
            if (portConfig != null && !string.IsNullOrEmpty(portConfig.Value))
            {
                var deserialized = JsonConvert.DeserializeObject<string>(portConfig.Value);
                if (int.TryParse(deserialized, out var portParsed))
                    proxyDetails.Port = portParsed;
            }

            return proxyDetails;
        }

        public async Task<List<LinkItems>> GetConfigLink(List<int> ids)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            var linkItems = new List<LinkItems>();
            // One query per id on a shared connection. Ids whose config does not join through
            // section, page and application are left out, so the result can be shorter than ids.
            foreach (int id in ids)
            {
                var linkItem = await db.QueryFirstOrDefaultAsync<LinkItems>("SELECT c.configid, a.applicationname, p.pagetitle FROM synergyconfig.config as c JOIN synergyconfig.configsection as cs ON cs.configsectionid=c.configsectionid JOIN synergyconfig.page as p ON p.pageid = cs.pageid JOIN synergyconfig.application as a ON a.applicationid = p.applicationid WHERE configid = @configid", new { configid = id });
                if (linkItem != null)
                {
                    linkItem.PageTitle = linkItem.PageTitle.Replace(" ", "-"); //Hyphenate spaces - e.g. System Maintenance
                    linkItems.Add(linkItem);
                }
            }
            return linkItems;
        }

        public ConfigExportContainer GetExportData(bool includeLicenseConfig)
        {
            var sb = new StringBuilder();

            sb.AppendLine("SELECT configid, value FROM synergyconfig.config");
            // Config 160 is left out in both cases; without the flag, 1000, 2000 and 3000 are
            // excluded too.
            sb.AppendLine(includeLicenseConfig ? "WHERE configid not in (160)" : "WHERE configid not in (160, 1000, 2000, 3000)");
            sb.AppendLine("ORDER BY configid");

            var sql = sb.ToString();

            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            return new ConfigExportContainer { Config = db.Query<ConfigExportContainer.ConfigValues>(sql).ToList() };
        }

        public bool ImportData(ConfigExportContainer data)
        {
            try
            {
                _logger.JalviviaInformation("Config Import Start");

                // A configuration set with the backup label is requested before the transaction
                // scope is created.
                CreateConfigurationSet("Backup before import");

                _logger.JalviviaInformation("Config Import - backup configuration set created");

                // The connection is opened inside the scope so its statements can enlist in it.
                // Without scope.Complete, disposing the scope rolls back the reset and every
                // import write.
                using var scope = new TransactionScope();
                using IDbConnection db = _dbConnectionFactory.GetDbConnection();
                // reset config
                db.Execute("UPDATE synergyconfig.config set value = defaultvalue WHERE type != 'apikey'");

                // Every non-apikey value was reset to its default first, so any config missing
                // from the import ends at its default rather than its previous value. Apikey rows
                // keep their value unless the import names them.
                foreach (ConfigExportContainer.ConfigValues config in data.Config)
                {
                    // Config 17's value is passed through ConnectionsHelper.ForceDefaultMCU before
                    // it is written; empty values skip this step.
                    if (config.ConfigId == 17)
                    {
                        if (!string.IsNullOrEmpty(config.Value))
                        {
                            config.Value = ConnectionsHelper.ForceDefaultMCU(config.Value);
                        }
                    }

                    // An empty string is not valid jsonb, so it is stored as SQL null instead.
                    if (config.Value == string.Empty) config.Value = null;
                    db.Execute("UPDATE synergyconfig.Config SET value=@Value::jsonb WHERE ConfigId=@ConfigId", new { ConfigId = config.ConfigId, Value = config.Value });
                    _logger.JalviviaDebug($"Config Import - configid = {config.ConfigId}");
                }

                scope.Complete();
                return true;
            }
            catch (Exception ex)
            {
                // A failure in the reset or in any single row skips Complete; it is logged and
                // reported as false rather than thrown.
                _logger.JalviviaError(ex, "Config Import Error");
                return false;
            }
        }
    }
}
