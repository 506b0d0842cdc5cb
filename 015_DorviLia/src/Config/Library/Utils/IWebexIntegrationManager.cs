/*
 * Declares Webex calls that take client credentials: activating a workspace with a JWT, and
 * listing devices as view models with a refresh token. Both take an optional proxy and a FedRAMP
 * switch.
 */
using System.Net;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.Models;

namespace DorviLia.Config.Library.Utils
{
    public interface IWebexIntegrationManager
    {
        Task<Webex2ActivationResponse> ActivateWorkspace(string clientId, string clientSecret, string jwt, WebProxy? proxy = null, bool isFedramp = false);
        Task<List<VideoSystemViewModel>> GetWebexDevices(string clientId, string clientSecret, string refreshToken, WebProxy? proxy = null, bool isFedRamp = false);
    }
}
