/*
 * Describes a VMR pool in its JSON form: scalar pool settings, an optional one-time VMR
 * configuration and a list of pre-provisioned VMR entries. JsonProperty attributes fix the wire
 * names apart from the C# names, and StringLength caps text fields at 2048 characters. The two
 * nested objects hang off the pool through OneTimeVmr and PreProvisionedVmrs, both marked with
 * ValidateObject.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Validation;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels
{
	public class VmrPoolViewModel
	{
		/// <summary>
		/// The JSON key comes from this attribute, so renaming the C# property leaves the wire
		/// format unchanged.
		/// </summary>
		[JsonProperty("id")]
		[StringLength(2048)]
		public string Id { get; set; }

		[JsonProperty("name")]
		[StringLength(2048)]
		public string Name { get; set; }

		[JsonProperty("type")]
		public VmrPoolType Type { get; set; }

		/// <summary>
		/// Unlike the other camelCase keys, this one keeps its uppercase prefix.
		/// </summary>
		[JsonProperty("MCUid")]
		[StringLength(2048)]
		public string MCUid { get; set; }

		[JsonProperty("default")]
		public bool Default { get; set; }

		[JsonProperty("description")]
		[StringLength(2048)]
		public string Description { get; set; }

		[JsonProperty("priority")]
		public int Priority { get; set; }

		[JsonProperty("defaultDialOutLocation")]
		[StringLength(2048)]
		public string DefaultDialOutLocation { get; set; }

		[JsonProperty("oneTimeVmr")]
		[ValidateObject]
		public OneTimeVmrInfo OneTimeVmr { get; set; }

		[JsonProperty("preProvisionedVmrs")]
		[ValidateObject]
		public List<PreProvisionedVmr> PreProvisionedVmrs { get; set; }

		/// <summary>
		/// Deserializing with Newtonsoft defaults adds JSON items to this list, so a pool without
		/// the key gets an empty list and not null.
		/// </summary>
		public VmrPoolViewModel()
		{
			PreProvisionedVmrs = new List<PreProvisionedVmr>();
		}
	}

	public class OneTimeVmrInfo
	{
		/// <summary>
		/// The range bounds are plain ints with no attributes here, so nothing in this class orders
		/// or limits them.
		/// </summary>
		[JsonProperty("rangeStart")]
		public int RangeStart { get; set; }

		[JsonProperty("rangeEnd")]
		public int RangeEnd { get; set; }

		[JsonProperty("prefix")]
		[StringLength(2048)]
		public string Prefix { get; set; }

		[JsonProperty("domain")]
		[StringLength(2048)]
		public string Domain { get; set; }

		[JsonProperty("generateHostPin")]
		public bool GenerateHostPin { get; set; }

		[JsonProperty("generateGuestPin")]
		public bool GenerateGuestPin { get; set; }

		[JsonProperty("showParticipantLabels")]
		public bool ShowParticipantLabels { get; set; }
	}

	public class PreProvisionedVmr
	{
		[JsonProperty("URI")]
		[StringLength(2048)]
		public string URI { get; set; }

		[JsonProperty("numericUri")]
		[StringLength(2048)]
		public string NumericUri { get; set; }

		[JsonProperty("hostPin")]
		[StringLength(2048)]
		public string HostPin { get; set; }

		[JsonProperty("guestPin")]
		[StringLength(2048)]
		public string GuestPin { get; set; }
	}
}
