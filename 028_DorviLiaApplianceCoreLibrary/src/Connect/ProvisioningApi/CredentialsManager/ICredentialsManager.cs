/*
 * Returns Credentials lists in two ways: with no argument, or derived from a given
 * ChangedConfigurationSet.
 */
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager
{
    public interface ICredentialsManager
    {
        List<Credentials> GetAllPapiCredentials();
        List<Credentials> GetAllPapiCredentials(ChangedConfigurationSet configurationSet);
    }
}
