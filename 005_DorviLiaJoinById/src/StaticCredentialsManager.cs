/*
 * Implements ICredentialsManager over one fixed Credentials object given at construction, so every
 * lookup returns that same object.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;

namespace DorviLia.JoinById;

public class StaticCredentialsManager : ICredentialsManager
{
    private readonly Credentials _credentials;

    public StaticCredentialsManager(Credentials credentials)
    {
        _credentials = credentials;
    }

    public List<Credentials> GetAllPapiCredentials()
    {
        return
        [
            _credentials
        ];
    }

    /// <summary>
    /// The configuration set is ignored; the result is always a new one-element list.
    /// </summary>
    public List<Credentials> GetAllPapiCredentials(ChangedConfigurationSet configurationSet)
    {
        return
        [
            _credentials
        ];
    }

    /// <summary>
    /// Any cloudId, including an unknown one, yields the same credentials.
    /// </summary>
    public Credentials GetPapiCredentials(string cloudId)
    {
        return _credentials;
    }
}
