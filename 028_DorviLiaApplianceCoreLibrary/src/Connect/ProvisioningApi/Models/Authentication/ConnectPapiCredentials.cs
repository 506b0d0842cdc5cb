/*
 * Tenant credentials and host list whose setters each call MarkChanged from the base class, even
 * when the new value equals the old one.
 */
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Helpers.Text;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;

public class ConnectPapiCredentials : VersionIncrementionBase
{
    private string? _tenantId;
    private string? _clientSecret;

    private List<string> _hosts = [];

    public string? TenantId
    {
        get => _tenantId;
        set
        {
            _tenantId = value;
            MarkChanged();
        }
    }

    public string? ClientSecret
    {
        get => _clientSecret;
        set
        {
            _clientSecret = value;
            MarkChanged();
        }
    }

    public List<string> Hosts
    {
        get => _hosts;
        set
        {
            // Null is stored as an empty list; adding to the returned list directly does not call
            // MarkChanged.
            _hosts = value ?? [];
            MarkChanged();
        }
    }

    public bool HasRequiredConfig()
    {
        // Uses IsNullOrEmpty, so whitespace-only values count as present; at least one host is
        // required.
        return !string.IsNullOrEmpty(TenantId) && !string.IsNullOrEmpty(ClientSecret) && Hosts.Count > 0;
    }

    public string GetForLogging()
    {
        // The secret passes through TextHelper.SecretForLogging rather than being printed as is;
        // hosts appear comma-joined under RootUrls.
        return
            $"TenantId: {TenantId}\n" +
            $"ClientSecret: {TextHelper.SecretForLogging(ClientSecret)}\n" +
            $"RootUrls: {string.Join(',', Hosts)}";
    }
}
