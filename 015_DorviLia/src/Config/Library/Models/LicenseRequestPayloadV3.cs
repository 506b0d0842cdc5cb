/*
 * Has the same three properties as LicenseRequestPayload, but ApiKey has no length limit.
 */
namespace DorviLia.Config.Library.Models
{
    public class LicenseRequestPayloadV3 : PayloadBase
    {
        public string VersionNumber { get; set; }
        public string ApiKey { get; set; }
        public string Domains { get; set; }
    }
}
