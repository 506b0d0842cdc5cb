/*
 * Validated calendar connection identity, made up of a name, a nullable connected state and an id.
 */
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.SourceGenerator;
using DorviLia.Validation;
using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.V2
{
    public class CalendarConnection : ValidatorBase
    {
        /// <summary>
        /// Name must be 3 to 50 characters long, and Required rejects null.
        /// </summary>
        [Required]
        [MinLength(3, ErrorMessage = "Name needs to be at least 3 characters long.")]
        [Display(Name = "Name")]
        [StringLength(50)]
        [StigInputValidation]
        public string Name { get; set; }

        [SelectiveHashIgnore]
        public bool? Connected { get; set; }

        /// <summary>
        /// Each new instance gets a fresh GUID string, which a supplied id then overwrites.
        /// </summary>
        [StigInputValidation]
        public string Id { get; set; } = Guid.NewGuid().ToString();
    }
}
