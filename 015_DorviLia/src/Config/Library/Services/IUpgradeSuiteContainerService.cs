/*
 * Declares starting an upgrade for a given version, with an optional proxy, cancellation and a
 * status page callback.
 */
using System.Net;
using DorviLia.DalroTra.Models;

namespace DorviLia.Config.Library.Services
{
    public interface IUpgradeSuiteContainerService
    {
        Task StartUpgradeAsync(VersionInfo versionInfo, WebProxy? proxy, CancellationToken cancellationToken, Action<string>? onStatusPageReady = null);
    }
}
