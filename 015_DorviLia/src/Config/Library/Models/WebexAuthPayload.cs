/*
 * Wraps Webex credentials, a redirect URI and a FedRAMP flag, with the nested object marked for
 * validation.
 */
using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.Config.Library.Models
{
    public class WebexAuthPayload : PayloadBase
    {
        [ValidateObject]
        public WebexAuth connection { get; set; }
    }

    public class WebexAuth
    {
        [System.ComponentModel.DataAnnotations.StringLength(2048)]
        public string webexClientId { get; set; }
        [System.ComponentModel.DataAnnotations.StringLength(4096)]
        public string webexClientSecret { get; set; }
        [System.ComponentModel.DataAnnotations.StringLength(4096)]
        public string refreshToken { get; set; }
        [System.ComponentModel.DataAnnotations.StringLength(2048)]
        public string redirectUri { get; set; }
        /// <summary>
        /// The secret and refresh token here allow 4096 characters, against 2048 on
        /// WebexConnection.
        /// </summary>
        public bool isFedRamp { get; set; }
    }


}
