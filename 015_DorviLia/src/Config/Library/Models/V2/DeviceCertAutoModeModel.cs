/*
 * Holds the user principal name and Graph cloud environment used in automatic device certificate
 * mode.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using DorviLia.SourceGenerator;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.V2;

public class DeviceCertAutoModeModel : ValidatorBase
{
	[StringLength(256)]
	[EmailAddress]
	public string UserPrincipalName
	{
		get => _userPrincipalName;
		// An empty string is stored as null, so an empty entry reads back as null and the
		// EmailAddress check treats it as no value.
		set => _userPrincipalName = string.IsNullOrEmpty(value) ? null : value;
	}
	private string _userPrincipalName;

	public GraphEnvironment CertificateCloudEnvironment { get; set; }
}
