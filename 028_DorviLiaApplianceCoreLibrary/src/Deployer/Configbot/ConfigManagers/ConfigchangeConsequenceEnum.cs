/*
 * Lists the consequences a config change can carry, from doing nothing to restarting.
 */
namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

public enum ConfigchangeConsequenceEnum
{
    DoNothing,
    WriteNewVersionOnly,
    RestartTheService,
    RestartTheServiceAndDonmordgud
}
