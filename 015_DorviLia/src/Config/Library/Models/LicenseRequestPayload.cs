/*
 * Carries a version string, an API key of at most 2048 characters and a domains string, plus the
 * proxy block inherited from PayloadBase.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models
{
    public class LicenseRequestPayload : PayloadBase
    {
        public string VersionNumber { get; set; }

        [StringLength(2048)]
        public string ApiKey { get; set; }

        public string Domains { get; set; }
    }
}
