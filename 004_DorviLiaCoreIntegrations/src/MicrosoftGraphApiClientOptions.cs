/*
 * Bundles the settings for a MicrosoftGraphApiClient and compares them by value. Two option sets
 * match when every string is ordinally equal and the proxies match under WebProxyComparer.
 */
using DorviLia.Appliance.Core.Library.Config;
using System;

namespace DorviLia.Core.Integrations;

public class MicrosoftGraphApiClientOptions : IEquatable<MicrosoftGraphApiClientOptions>
{
    public string? ClientId { get; set; }
    public string? TenantId { get; set; }
    public string? ClientSecret { get; set; }
    public string? ApiUrl { get; set; }
    public string? AuthUrl { get; set; }
    public System.Net.WebProxy? Proxy { get; set; }

    public bool Equals(MicrosoftGraphApiClientOptions? other)
    {
        // A null argument is never equal; two null proxies are left to WebProxyComparer.
        if (other == null)
        {
            return false;
        }

        return ClientId == other.ClientId &&
               TenantId == other.TenantId &&
               ClientSecret == other.ClientSecret &&
               ApiUrl == other.ApiUrl &&
               AuthUrl == other.AuthUrl &&
               WebProxyComparer.Instance.Equals(Proxy, other.Proxy);
    }
}
