/*
 * Declares the data access for configuration values, their sections, pages and applications. It
 * also declares a versioning group for labelled configuration sets, which can be created, listed,
 * restored, published and removed, along with export and import. Methods that write take an
 * optional IDbTransaction, so a caller can group several updates and a set creation into one unit
 * of work.
 */
using System.Data;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Utils;

namespace DorviLia.Config.Library.DB
{
    using DorviLia.Config.Library.Models.DatabaseModels;

    public interface IDbHandler
    {
        void ChangeConfigSectionPage(int configSectionId, int pageId);
        /// <summary>
        /// Overloads look up a config either by the ConfigIds enumeration or by its raw integer id.
        /// </summary>
        Task<Config> GetConfig(ConfigIds configId);
        Task<Config> GetConfig(int configId);
        Task<List<Config>> GetAllConfigs();
        Task<List<ConfigSection>> GetAllSections();
        Task<List<ConfigSection>> GetSectionsByPage(int pageId);
        Task<List<Application>> GetAllApplications();
        string GetApplicationOS(string applicationName);
        Task<Page> GetPage(int pageId);
        Task<List<Page>> GetAllPages();
        Task<List<Page>> GetAllPages(int applicationId, bool getSections);

        Task<string> GetConfigValue(int id);
        Task<List<Config>> GetConfigsNotUpdatedBySection(List<ConfigSection> configSections);
        Task<List<Config>> GetSection(int id);
        Task<List<ConfigSection>> SearchForSections(string searchString);
        Task<int> UpdateConfigById(int id, string value);
        Task<List<Config>> UpdateConfigs(List<Config> configs, IDbTransaction transaction = null);
        Task<List<LinkItems>> GetConfigLink(List<int> id);
        Task<List<Config>> GetConfigsNotUpdated(List<Config> configs, IDbTransaction transaction = null);
        #region versioning
        Task<int> CreateConfigurationSet(string label, IDbTransaction transaction = null);
        /// <summary>
        /// The longer overload also takes the user and the page name the change was triggered from.
        /// </summary>
        Task<int> CreateConfigurationSet(string label, string user, string triggeredFromPage, IDbTransaction transaction = null);
        List<ConfigurationSet> GetConfigurationSets();
        /// <summary>
        /// The result is nullable because a config may be absent from the chosen configuration set.
        /// </summary>
        Config? GetConfigurationSetConfig(int configurationSetId, ConfigIds configId);
        Config? GetDeployedConfigurationSetConfig(ConfigIds configId);

        Task RestoreConfigurationSet(int configurationSetId, IDbTransaction transaction = null);
        Task PublishConfigurationSet(int configurationSetId, IDbTransaction transaction = null);
        void RemoveConfigurationSet(int configurationSetId);
        bool GetProxyOptions(ConfigIds configId);
        ProxyServerDetails GetProxyDetails();
        /// <summary>
        /// The flag chooses whether license configuration goes into the export.
        /// </summary>
        ConfigExportContainer GetExportData(bool includeLicenseConfig);
        bool ImportData(ConfigExportContainer data);
        #endregion

    }
}
