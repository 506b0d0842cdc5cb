/*
 * Decides whether on-prem pages and developer tools appear in the ConfigV2 UI by combining a
 * SUITE_CLOUD environment flag, read once when the type loads, with advanced keys from the saved
 * config. The async methods fetch the saved config through the repo and pass it to the synchronous
 * overloads, which callers can use directly when they already hold a config.
 */
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Library;

namespace DorviLia.ConfigV2.Services
{
    /// <summary>
    /// Centralizes whether feature sets are exposed in the ConfigV2 UI.
    /// </summary>
    public class ConfigV2FeatureVisibilityService
    {
        private readonly IConfigV2RepoService _configRepo;
        private static readonly bool _isSuiteCloud = EnvironmentVariable.GetBool("SUITE_CLOUD", false);

        public const string ShowOnPremPagesInUIAdvancedKey = "configv2.showonprempagesinui";
        public const string ShowDevToolsInUIAdvancedKey = "configv2.showdevtoolsinui";

        public ConfigV2FeatureVisibilityService(IConfigV2RepoService configRepo)
        {
            _configRepo = configRepo;
        }

        public async Task<bool> ShouldShowOnPremFeaturesAsync()
        {
            var config = await _configRepo.GetSavedConfig();
            return ShouldShowOnPremFeatures(config);
        }

        public bool ShouldShowOnPremFeatures(FullConfig? config)
        {
            // On-prem features always show when SUITE_CLOUD is false; under cloud they show only
            // if the advanced key is enabled.
            return IsAdvancedKeyEnabled(config, ShowOnPremPagesInUIAdvancedKey) || !_isSuiteCloud;
        }

        public async Task<bool> ShouldShowDevToolsAsync()
        {
            var config = await _configRepo.GetSavedConfig();
            return ShouldShowDevTools(config);
        }

        public bool ShouldShowDevTools(FullConfig? config)
        {
            return IsAdvancedKeyEnabled(config, ShowDevToolsInUIAdvancedKey);
        }

        private static bool IsAdvancedKeyEnabled(FullConfig? config, string advancedKey)
        {
            // Key ids match case-insensitively; a null config, a null key list or a missing key
            // all yield false.
            var setting = config?.AdvancedKeys?
                .FirstOrDefault(x => string.Equals(x.Id, advancedKey, StringComparison.OrdinalIgnoreCase));

            return setting?.isName_trueYes ?? false;
        }
    }
}
