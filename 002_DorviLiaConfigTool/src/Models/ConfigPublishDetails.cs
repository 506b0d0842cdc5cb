using DorviLia.Config.Library.Models.DatabaseModels;

namespace DorviLia.ConfigTool.Models;

/// <summary>
/// What the page needs after a publish: the sets and the flags of the configuration now deployed.
/// </summary>
public class ConfigPublishDetails
{
    public List<ConfigurationSet> ConfigurationSets { get; set; } = new List<ConfigurationSet>();
    public bool KeyCloakTurnedOn { get; set; }
    public bool HasMessageBar { get; set; }
}
