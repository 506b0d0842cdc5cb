/*
 * Describes a calendar group for the views, with an id, name, description and type.
 */
using Newtonsoft.Json;
using DorviLia.SourceGenerator;
using DorviLia.Validation;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels
{
    public class GraphGroupViewModel
    {
        /// <summary>
        /// The id is limited to 2048 characters, the name and description to 12000 each, and the
        /// type to 128.
        /// </summary>
        [SelectiveHashOrderBy]
        [JsonProperty("id")]
        [StringLength(2048)]
        [StigInputValidation]
        public string Id { get; set; }

        [JsonProperty("name")]
        [StringLength(12000)]
        [StigInputValidation]
        public string Name { get; set; }

        [JsonProperty("description")]
        [StringLength(12000)]
        [StigInputValidation]
        public string Description { get; set; }

        [JsonProperty("type")]
        [StringLength(128)]
        [StigInputValidation]
        public string Type { get; set; }

    }
}
