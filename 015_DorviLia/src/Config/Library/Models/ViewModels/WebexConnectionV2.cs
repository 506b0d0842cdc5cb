/*
 * Adds an access token, an organisation id, a region and an app URL to WebexConnection. These are
 * outside the inherited Encrypt and Decrypt.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels
{
    public class WebexConnectionv2 : WebexConnection
    {
        [StringLength(2048)]
        public string accessToken { get; set; }
        [StringLength(2048)]
        public string organisationID { get; set; }
        [StringLength(2048)]
        public string region { get; set; }
        [StringLength(2048)]
        public string appUrl { get; set; }
        /// <summary>
        /// Defaults to 0 when not supplied.
        /// </summary>
        public int manifestVersion { get; set; } = 0;
    }
}
