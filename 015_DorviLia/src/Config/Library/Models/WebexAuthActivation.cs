/*
 * Holds a client id and secret of up to 2048 characters each, and a jwt of up to 16384.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models
{
    public class WebexAuthActivation
    {
        [StringLength(2048)]
        public string clientId { get; set; }
        [StringLength(2048)]
        public string clientSecret { get; set; }
        [StringLength(16384)]
        public string jwt { get; set; }
    }
}
