/*
 * A pre-provisioned VMR entry, with URI, numeric URI and PINs. The digit-only pattern ^\d*$ also
 * matches an empty string, so blank PINs pass the format check.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using DorviLia.Validation;
using DorviLia.SourceGenerator;

namespace DorviLia.Appliance.Core.Library.Config.Models
{
	public class PreProvisionedVmr : IValidatableObject
	{
		[JsonProperty("URI")]
		[StringLength(2048), StigInputValidation]
		public string URI { get; set; }

		[JsonProperty("numericUri")]
		[StringLength(2048), StigInputValidation]
		[RegularExpression(@"^\d*$", ErrorMessage = "Numeric URI must contain only digits.")]
		public string NumericUri { get; set; }

		[JsonProperty("hostPin")]
		[StringLength(2048), StigInputValidation]
		[RegularExpression(@"^\d*$", ErrorMessage = "Host PIN must contain only digits.")]
		public string HostPin { get; set; }

		[JsonProperty("guestPin")]
		[StringLength(2048), StigInputValidation]
		[RegularExpression(@"^\d*$", ErrorMessage = "Guest PIN must contain only digits.")]
		public string GuestPin { get; set; }

		public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			// Whitespace-only text counts as missing. The error is tied to both members, so a form
			// can flag either field when neither has a value.
			if (string.IsNullOrWhiteSpace(URI) && string.IsNullOrWhiteSpace(NumericUri))
			{
				yield return new ValidationResult("A URI or Numeric URI is required.", new[] { nameof(URI), nameof(NumericUri) });
			}
		}
	}
}
