/*
 * Holds an id and name pair using the same limits as GraphGroupViewModel: 2048 for the id and
 * 12000 for the name.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels
{
    public class IdAndName
    {
        [JsonProperty("id")]
        [StringLength(2048)]
        public string Id { get; set; }
        [JsonProperty("name")]
        [StringLength(12000)]
        public string Name { get; set; }
    }
}
