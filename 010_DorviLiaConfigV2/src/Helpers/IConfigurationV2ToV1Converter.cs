/*
 * Updates the given list of v1 config rows in place from a v2 FullConfig; the alias Config_v1
 * names the v1 row type.
 */
using DorviLia.Config.Library.Models.V2;
using Config_v1 = DorviLia.Config.Library.Models.DatabaseModels.Config;

namespace DorviLia.ConfigV2.Helpers
{
    public interface IConfigurationV2ToV1Converter
    {
        void RefreshV1FromV2(FullConfig v2Config, List<Config_v1> v1Config);
    }
}
