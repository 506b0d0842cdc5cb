/*
 * Carries a validity flag, an API key of up to 2048 characters and license text of up to 16384
 * characters under camelCase JSON keys.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels
{
    // Serializable viewmodel for Synergy License
    public class SynergyLicenseViewModel
    {
        [JsonProperty("valid")]
        public bool Valid { get; set; }

        [JsonProperty("apiKey")]
        [StringLength(2048)]
        public string ApiKey { get; set; }

        [JsonProperty("license")]
        [StringLength(16384)]
        public string License { get; set; }

        /// <summary>
        /// Not nullable, so a missing "expires" key leaves default(DateTime).
        /// </summary>
        [JsonProperty("expires")]
        public DateTime Expires { get; set; }


    }
}
