/*
 * Declares running a test against a NetworkProxyConfig, returning a result and taking an optional
 * cancellation token.
 */
using DorviLia.Config.Library.Models.V2;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.ConfigV2.Services;

public interface INetworkProxyTestService
{
    Task<NetworkProxyTestResult> Test(NetworkProxyConfig networkProxyConfig, CancellationToken cancellationToken = default);
}
