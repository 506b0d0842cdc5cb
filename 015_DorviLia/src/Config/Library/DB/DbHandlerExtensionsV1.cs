/*
 * Adds reads that choose between live config values and the values of the published configuration
 * set, plus deploy and reset operations. Draft reads go to synergyconfig.config, while Deployed
 * reads join configurationsetdata to the set marked published. Single-id reads reuse GetConfig and
 * GetDeployedConfigurationSetConfig. DeployConfiguration chains CreateConfigurationSet and
 * PublishConfigurationSet, passing one transaction argument to both.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Core.Library.Log.ModernLog;
using System.Data;

namespace DorviLia.Config.Library.DB
{
    public partial class DbHandler : IDbHandlerConfigV1
    {
        /// <summary>
        /// Selects where values come from: Draft reads the live table, Deployed reads the published
        /// set.
        /// </summary>
        public enum ConfigurationsSetType
        {
            Draft = 0,
            Deployed = 1
        }

        public async Task<List<Config.Library.Models.DatabaseModels.Config>> GetConfigsBulk(List<ConfigIds> configIds, ConfigurationsSetType configType)
        {
            // Enum ids become ints for the array parameter; any configType other than Deployed
            // reads live values.
            var configIdsInts = configIds.Cast<int>().ToList();
            var configTypeLocal = configType;
            switch (configTypeLocal)
            {
                case ConfigurationsSetType.Deployed:
                    return await GetDeployedConfigBulk(configIdsInts);
                default:
                    return await GetConfigBulk(configIdsInts);
            }
        }

        private async Task<List<Config.Library.Models.DatabaseModels.Config>> GetConfigBulk(List<int> configIdsInts)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // ANY(@configIds) takes the list as one array parameter. Ids with no row are absent,
            // so the result can be shorter than the input and comes back in no set order.
            return (await db.QueryAsync<Config.Library.Models.DatabaseModels.Config>("SELECT configid, label, type, required, orderindex, configsectionid, selectoptions, helptext, " +
                "lastupdated, regexvalidation, value, defaultvalue, now() at time zone 'utc' as dataFreshness FROM synergyconfig.Config WHERE configId = ANY(@configIds)", new { configIds = configIdsInts })).ToList();
        }

        private async Task<List<Config.Library.Models.DatabaseModels.Config>> GetDeployedConfigBulk(List<int> configIdsInts)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Only ids present in the published set's snapshot come back; with no published set,
            // the list is empty.
            return (await db.QueryAsync<Config.Library.Models.DatabaseModels.Config>(@"SELECT c.configid, c.label, type, required, orderindex, configsectionid, selectoptions,
                                            helptext, csd.lastupdated, regexvalidation, csd.value, defaultvalue, now() at time zone 'utc' as dataFreshness
                                            FROM synergyconfig.configurationsetdata csd
                                            join synergyconfig.configurationset cs on csd.configurationsetid = cs.configurationsetid
                                            join synergyconfig.config c on csd.configid = c.configid
                                            where cs.published = true AND csd.configId = ANY(@configIds);", new { configIds = configIdsInts })).ToList();
        }

        public async Task<Config.Library.Models.DatabaseModels.Config> GetConfig(ConfigIds configId, ConfigurationsSetType configType)
        {
            var configTypeLocal = configType;

            switch (configTypeLocal)
            {
                case ConfigurationsSetType.Deployed:
                    // Deployed returns an empty Config when nothing is published, and Draft does
                    // the same for an unknown id.
                    return GetDeployedConfigurationSetConfig(configId);
                default:
                    return await GetConfig(configId);
            }
        }

        public Task DeployConfiguration(string label, IDbTransaction? transaction = null)
        {
            return DeployConfiguration(label, "", "", transaction);
        }

        public async Task DeployConfiguration(string label, string user, string triggeredFromPage, IDbTransaction? transaction = null)
        {
            // Snapshots the live values and then publishes that snapshot; the restore inside
            // publishing writes back the values just copied.
            var configSetId = await CreateConfigurationSet(label, user, triggeredFromPage, transaction);
            await PublishConfigurationSet(configSetId, transaction);
        }

        public async Task ResetConfig()
        {
            try
            {
                using IDbConnection db = _dbConnectionFactory.GetDbConnection();
                // Sets every value to null except config 1000 and htmleditor rows. A row with a
                // null type is kept too, because != against null is not true. Errors are logged
                // and swallowed, so callers cannot tell that the reset failed.
                await db.ExecuteAsync("UPDATE synergyconfig.config SET value=null WHERE configid != @joinlicense AND type != 'htmleditor'", new { joinlicense = 1000 });
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Failed to reset config");
            }
        }
    }
}
