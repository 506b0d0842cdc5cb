using System.Net;

namespace DorviLia.ConfigV2.Helpers;

/// <summary>
/// The proxy each outgoing connection kind uses, as the stored proxy settings give it; null when none is set.
/// </summary>
public interface IConfigV2WebProxyFactory
{
    WebProxy? CreateWebProxyForCalendar();
    WebProxy? CreateWebProxyForConnect();
    WebProxy? CreateWebProxyForWebex();
    WebProxy? CreateWebProxyForUpgradeService();
}
