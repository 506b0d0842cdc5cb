/*
 * Pool definition of VMRs that references an MCU by MCUid, with optional one-time VMR settings and
 * a list of pre-provisioned entries. ValidateObject passes validation down into both nested
 * members. Validate adds the rule that a ONE_TIME_VMR pool must carry its settings. GetHashCode
 * folds every field, including the nested ones, into a single value.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Validation;
using DorviLia.SourceGenerator;

namespace DorviLia.Appliance.Core.Library.Config.Models
{
	public class VmrPoolViewModel : IValidatableObject
	{
		public VmrPoolViewModel()
		{
			// Starts with an empty list so validation and hashing see no entries instead of null.
			// JSON can still assign null, which GetHashCode handles.
			PreProvisionedVmrs = new List<PreProvisionedVmr>();
		}

		[JsonProperty("id")]
		[StringLength(2048), StigInputValidation]
		public string Id { get; set; }

		[JsonProperty("name")]
		[Required, StringLength(2048), StigInputValidation]
		public string Name { get; set; }

		[JsonProperty("type")]
		[EnumDataType(typeof(VmrPoolType))]
		public VmrPoolType Type { get; set; }

		[JsonProperty("MCUid")]
		[Required, StringLength(2048), StigInputValidation]
		public string MCUid { get; set; }

		[JsonProperty("default")]
		public bool Default { get; set; }

		[JsonProperty("description")]
		[StringLength(2048), StigInputValidation]
		public string Description { get; set; }

		[JsonProperty("priority")]
		public int Priority { get; set; }

		[JsonProperty("defaultDialOutLocation")]
		[StringLength(2048), StigInputValidation]
		public string DefaultDialOutLocation { get; set; }

		[JsonProperty("oneTimeVmr")]
		[ValidateObject]
		public OneTimeVmrInfo OneTimeVmr { get; set; }

		[JsonProperty("preProvisionedVmrs")]
		[ValidateObject]
		public List<PreProvisionedVmr> PreProvisionedVmrs { get; set; }

		public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			// Only the one-time type needs OneTimeVmr; other pool types may carry it or omit it
			// without error.
			if (Type == VmrPoolType.ONE_TIME_VMR && OneTimeVmr == null)
			{
				yield return new ValidationResult("One-time VMR settings are required.", new[] { nameof(OneTimeVmr) });
			}
		}

		/// <summary>
		/// Fields are combined in a fixed sequence, so reordering these Add calls changes every
		/// resulting hash.
		/// </summary>
		public override int GetHashCode()
		{
			HashCode hashCode = new();
			hashCode.Add(Id);
			hashCode.Add(Name);
			hashCode.Add(Type);
			hashCode.Add(MCUid);
			hashCode.Add(Default);
			hashCode.Add(Description);
			hashCode.Add(Priority);
			hashCode.Add(DefaultDialOutLocation);
			// When OneTimeVmr is absent, each null-conditional read adds null, so the number of
			// inputs stays the same.
			hashCode.Add(OneTimeVmr?.RangeStart);
			hashCode.Add(OneTimeVmr?.RangeEnd);
			hashCode.Add(OneTimeVmr?.Prefix);
			hashCode.Add(OneTimeVmr?.Domain);
			hashCode.Add(OneTimeVmr?.GenerateHostPin);
			hashCode.Add(OneTimeVmr?.GenerateGuestPin);
			hashCode.Add(OneTimeVmr?.ShowParticipantLabels);

			if (PreProvisionedVmrs != null)
			{
				// HashCode is order-sensitive, so the same entries in another list order produce a
				// different hash.
				foreach (var pre in PreProvisionedVmrs)
				{
					hashCode.Add(pre.URI);
					hashCode.Add(pre.NumericUri);
					hashCode.Add(pre.HostPin);
					hashCode.Add(pre.GuestPin);
				}
			}

			return hashCode.ToHashCode();
		}
	}
}
