using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

/// <summary>
/// Base for every config manager. Each subclass produces the text (GetConfig), writes it (Create)
/// and compares it with the deployed file (IsChanged).
/// </summary>
public abstract class IConfigurationManager
{
    public DorviLiaOsTypes CurrentOs;
    public ConfigchangeConsequenceEnum WantedActionsWhenThisConfigfileChange = ConfigchangeConsequenceEnum.RestartTheServiceAndDonmordgud;

    /// <summary>
    /// Turn off writing / restarting for this configfile/service
    /// Touch file tmp/donmordgud/handsoff_[lowercase classname] under the root folder
    /// </summary>
    public readonly bool IsTurnedOff;
    public IConfigurationManager(string parentclassname, DorviLiaOsTypes currentos, ConfigchangeConsequenceEnum wantedActionsWhenThisConfigfileChange)
    {
        CurrentOs = currentos;
        WantedActionsWhenThisConfigfileChange = wantedActionsWhenThisConfigfileChange;
        // The marker name uses the lowercased name passed in, e.g. "KeycloakConf" gives
        // handsoff_keycloakconf. It is checked once here, so a marker created later does not
        // affect an existing instance.
        var file = Path.Combine(FilepathsHelper.Get_rootfolder(), "tmp", "donmordgud", "handsoff_"+parentclassname.ToLower());
        if (File.Exists(file))
        {
            IsTurnedOff = true;
        }
    }

    /// <summary>
    /// Create the file(s)
    /// </summary>
    public abstract bool Create(ChangedConfigurationSet currentDeployedConfigInDatabase);

    /// <summary>
    /// Determine if file(s) have changed
    /// </summary>
    public abstract bool IsChanged(ChangedConfigurationSet currentDeployedConfigInDatabase);

    public abstract string GetConfig(ChangedConfigurationSet currentDeployedConfigInDatabase);
}
