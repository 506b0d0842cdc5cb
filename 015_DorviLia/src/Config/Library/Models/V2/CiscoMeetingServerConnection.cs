/*
 * Describes one meeting server connection: address, credentials, flags, a list of API integrations
 * and call detail record settings. The data annotation attributes check each field on its own, and
 * Validate adds a check that a non-blank Address parses as an absolute http or https URL.
 * GetHashCode combines most settings, adding the integrations one by one in list order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using DorviLia.SourceGenerator;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.V2
{
	public class CiscoMeetingServerConnection : ValidatorBase, IValidatableObject
	{
		[StringLength(2048)]
		[StigInputValidation]
		public string Id { get; set; } = Guid.NewGuid().ToString();

		[Required]
		[StringLength(2048)]
		[StigInputValidation]
		public string Name { get; set; } = string.Empty;

		[Required]
		[StringLength(2048)]
		[StigInputValidation]
		[Display(Name = "Hostname / Address")]
		public string Address { get; set; } = string.Empty;

		[Required]
		[StringLength(2048)]
		[StigInputValidation]
		public string Username { get; set; } = string.Empty;

		[Required]
		[PasswordLength(2048)]
		[StigInputValidation]
		public string Password { get; set; } = string.Empty;

		public bool Enabled { get; set; } = true;
		public bool AllowMultiple { get; set; } = true;
		public List<APIIntegration> ApiIntegration { get; set; } = [];
		public bool CdrEnableCollecting { get; set; } = true;

		[StringLength(2048)]
		[StigInputValidation]
		public string CdrTag { get; set; } = string.Empty;

		/// <summary>
		/// Connected is not added in GetHashCode, so changing only this value leaves the hash
		/// unchanged.
		/// </summary>
		public bool? Connected { get; set; }
		public bool IsDefault { get; set; }
		[StringLength(2048)]
		[StigInputValidation]
		public string MasterNodeId { get; set; } = string.Empty;

		public override int GetHashCode()
		{
			HashCode hash = new HashCode();
			hash.Add(Id);
			hash.Add(Name);
			hash.Add(Address);
			hash.Add(Username);
			hash.Add(Password);
			hash.Add(Enabled);
			hash.Add(AllowMultiple);
			// HashCode is order-sensitive, so the same integrations in a different order give a
			// different hash.
			foreach (APIIntegration apiIntegration in ApiIntegration)
			{
				hash.Add(apiIntegration);
			}
			hash.Add(CdrEnableCollecting);
			hash.Add(CdrTag);
			hash.Add(IsDefault);
			hash.Add(MasterNodeId);
			return hash.ToHashCode();
		}

		public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			// A blank Address produces no result here and is left to the Required attribute, which
			// avoids reporting the same field twice.
			if (string.IsNullOrWhiteSpace(Address))
			{
				yield break;
			}

			if (!Uri.TryCreate(Address, UriKind.Absolute, out var uri)
				|| string.IsNullOrWhiteSpace(uri.Host)
				|| uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
			{
				yield return new ValidationResult(
					"Hostname / Address must be a valid HTTP or HTTPS URL.",
					[nameof(Address)]);
			}
		}
	}
}
