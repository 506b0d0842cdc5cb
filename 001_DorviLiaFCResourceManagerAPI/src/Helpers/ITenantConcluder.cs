using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.FC.Library.Models;
using System.Threading.Tasks;

namespace DorviLia.FC.ResourceManagerAPI.Helpers
{
    /// <summary>
    /// Callers must treat the null result as an unresolved tenant, never as a valid ID.
    /// provisionedMeeting may be omitted.
    /// </summary>
    public interface ITenantConcluder
    {
        /// <summary>
        /// Finds tenant ID based on connect URI, FROM URI and provisioned meeting information.
        /// </summary>
        /// <param name="uriDetails"></param>
        /// <param name="fromUri"></param>
        /// <param name="provisionedMeeting">Optional</param>
        /// <returns>Tenant ID, or <c>null</c> if it could not be concluded.</returns>
        Task<string> GetTenantIdForCall(ConnectUriDetails uriDetails, string fromUri, GatewayCall provisionedMeeting = null);
    }
}
