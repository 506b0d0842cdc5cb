/*
 * One-time VMR settings, a number range plus prefix, domain and PIN and label switches. Attributes
 * check each property, and Validate adds the cross-field range rule.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using DorviLia.Validation;
using DorviLia.SourceGenerator;

namespace DorviLia.Appliance.Core.Library.Config.Models
{
	public class OneTimeVmrInfo : IValidatableObject
	{
		[JsonProperty("rangeStart")]
		[Range(0, int.MaxValue)]
		public int RangeStart { get; set; }

		[JsonProperty("rangeEnd")]
		[Range(0, int.MaxValue)]
		public int RangeEnd { get; set; }

		[JsonProperty("prefix")]
		[StringLength(2048), StigInputValidation]
		public string Prefix { get; set; }

		[JsonProperty("domain")]
		[Required, StringLength(2048), StigInputValidation]
		public string Domain { get; set; }
		
		[JsonProperty("generateHostPin")]
		public bool GenerateHostPin { get; set; }
		
		[JsonProperty("generateGuestPin")]
		public bool GenerateGuestPin { get; set; }

		[JsonProperty("showParticipantLabels")]
		public bool ShowParticipantLabels { get; set; }

		public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			// Equal bounds pass, so RangeStart 5 with RangeEnd 5 is accepted, while 10 and 5 yield
			// one error attached only to RangeEnd.
			if (RangeEnd < RangeStart)
			{
				yield return new ValidationResult("Range End must be greater than or equal to Range Start.", new[] { nameof(RangeEnd) });
			}
		}
	}
}
