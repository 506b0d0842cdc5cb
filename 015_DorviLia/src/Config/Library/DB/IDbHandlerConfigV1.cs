/*
 * Declares a narrower data access contract for configuration values. It covers bulk reads filtered
 * by a DbHandler.ConfigurationsSetType, updates, deployment under a label and configuration set
 * handling, and each call can join a caller's transaction.
 */
using DorviLia.Appliance.Core.Library.Config;
using System.Data;

namespace DorviLia.Config.Library.DB
{
    using DorviLia.Config.Library.Models.DatabaseModels;

    public interface IDbHandlerConfigV1
    {
        Task<Config> GetConfig(int configId);

		/// <summary>
		/// Fetches several configs in one call, taking the kind of set to read from as configType.
		/// </summary>
		Task<List<Config>> GetConfigsBulk(List<ConfigIds> configIds, DbHandler.ConfigurationsSetType configType);
		Task<List<Config>> UpdateConfigs(List<Config> configs, IDbTransaction? transaction = null);
        Task<List<Config>> GetConfigsNotUpdated(List<Config> configs, IDbTransaction? transaction = null);
        Task DeployConfiguration(string label, IDbTransaction transaction = null);
        Task DeployConfiguration(string label, string user, string triggeredFromPage, IDbTransaction transaction = null);
        Task<int> CreateConfigurationSet(string label, IDbTransaction transaction = null);
        Task<int> CreateConfigurationSet(string label, string user, string triggeredFromPage, IDbTransaction transaction = null);
        Task PublishConfigurationSet(int configurationSetId, IDbTransaction transaction = null);
        Task RestoreConfigurationSet(int configurationSetId, IDbTransaction transaction = null);
        Task ResetConfig();
    }
}
