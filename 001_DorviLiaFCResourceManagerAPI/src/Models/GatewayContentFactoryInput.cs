/*
 * Bundle of call activity, URI details, certificates and caller capabilities, set once through
 * init-only properties.
 */
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.FC.Library.Database;
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.ResourceManagerAPI.Models
{
    public class GatewayContentFactoryInput
    {
        public GatewayCallActivity GatewayCallActivity { get; init; } = null!;
        public ConnectUriDetails ConnectUriDetails { get; init; } = null!;
        public DeviceCert DeviceCert { get; init; } = null!;
        /// <summary>
        /// The lobby certificate is optional; the null! defaults above mean those properties are
        /// expected to be set when the object is created.
        /// </summary>
        public LobbyCert? LobbyCert { get; init; }
        public bool LiveCaptionsEnabled { get; init; }
        public bool IsQuickConnectCall { get; init; }
        public string? CallerDeviceVendor { get; init; } = null!;
        public bool CallerSupportsSipRefer { get; init; }
    }
}
