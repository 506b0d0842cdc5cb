/*
 * Plain settable container for the display name, SIP addresses, call id, user agent and allowed
 * methods of an incoming gateway request.
 */
namespace DorviLia.FC.ResourceManagerAPI.Models
{
    public class GatewayRequestModel
    {
        public string DisplayName { get; set; } = null!;
        public string SipUriTo { get; set; } = null!;
        public string SipUriFrom { get; set; } = null!;
        public string SipCallId { get; set; } = null!;
        public string UserAgent { get; set; } = null!;
        public string AllowedMethods { get; set; } = null!;
    }
}
