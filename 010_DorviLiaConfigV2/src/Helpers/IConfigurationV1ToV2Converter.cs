/*
 * Updates a v2 FullConfig in place from a list of v1 config rows; it returns nothing.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Helpers
{
    public interface IConfigurationV1ToV2Converter
    {
        void RefreshV2FromV1(List<Config.Library.Models.DatabaseModels.Config> v1Config, FullConfig v2Config);
    }
}
