/*
 * Hosted service that also hands out ICoreMeetingsBridgeClient instances bound to an API base, a
 * username and a password.
 */
using Microsoft.Extensions.Hosting;
using DorviLia.ConferenceControl.Models.Config;

namespace DorviLia.ConferenceControl.CoreBridge;

public interface ICoreMeetingsBridgeFactory<T, K> : IHostedService
{
    ICoreMeetingsBridgeClient<K> CreateClient(string apiBase, string username, string password);
}
