using DorviLia.FC.Library.Models;
using System.Threading.Tasks;

namespace DorviLia.FC.ProvisioningAPI.Bridges
{
    public interface IGatewayCallsBridge
    {
        /// <summary>
        /// Keeps the stored id, tenant, endpoint URI and creation time, and throws
        /// KeyNotFoundException for an unknown id.
        /// </summary>
        Task<GatewayCall> Update_gateway(GatewayCall gtwCall);

        /// <summary>
        /// Will be used if the new one do not have a MeetingTypeIdentifier set
        /// </summary>
        Task<GatewayCall> CreateAndSaveNewGatewaycallVeldelorStyle(GatewayCall gatewayCall);

        /// <summary>
        /// Will be used if new model have MeetingTypeIdentifier
        /// </summary>
        Task<GatewayCall> CreateAndSaveNewGatewaycallMeetingtypeStyle(GatewayCall gatewayCall);
    }
}
