using System.Net;

namespace DorviLia.Core.Integrations;

/// <summary>
/// Compares two proxies by address, bypass settings and credentials, so options with equal proxies
/// count as equal.
/// </summary>
public class WebProxyComparer : IEqualityComparer<WebProxy?>
{
    public static readonly WebProxyComparer Instance = new WebProxyComparer();

    public bool Equals(WebProxy? x, WebProxy? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x == null || y == null) return false;
        var cx = x.Credentials as NetworkCredential;
        var cy = y.Credentials as NetworkCredential;
        return x.Address == y.Address &&
               x.BypassProxyOnLocal == y.BypassProxyOnLocal &&
               x.BypassList.SequenceEqual(y.BypassList) &&
               cx?.UserName == cy?.UserName && cx?.Password == cy?.Password && cx?.Domain == cy?.Domain;
    }

    public int GetHashCode(WebProxy? obj)
    {
        return obj?.Address?.GetHashCode() ?? 0;
    }
}
