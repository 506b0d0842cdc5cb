/*
 * Holds an exported configuration: a UTC timestamp set when the object is created, a version
 * string, and a list of values keyed by integer configuration ID.
 */
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.ViewModels;
using Microsoft.Extensions.Logging;

namespace DorviLia.Config.Library.Utils;

[Serializable]
public class ConfigExportContainer
{
    public DateTime Exported { get; } = DateTime.UtcNow;

    public string ConfigVersion { get; set; } = string.Empty;

    public List<ConfigValues> Config { get; set; } = [];


    [Serializable]
    public class ConfigValues
    {
        public int ConfigId { get; set; }
        public string Value { get; set; }
    }

}
