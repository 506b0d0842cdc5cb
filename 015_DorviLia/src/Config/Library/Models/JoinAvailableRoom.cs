/*
 * Holds a room name and its calendar address for joining. Name is required and at most 50
 * characters. Address is required, must pass the email-format check and is at most 320 characters.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Validation;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models
{
    public class JoinAvailableRoom : ValidatorBase
    {
        [JsonProperty("name")]
        [Required(ErrorMessage = "Name is required")]
        [StringLength(50)]
        public string Name { get; set; }
        [JsonProperty("address")]
        [Required(ErrorMessage = "Calendar address is required")]
        [EmailAddress(ErrorMessage = "Invalid Calendar address, must contain '@' as part of the address")]
        [StringLength(320)]
        public string Address { get; set; }
    }
}
