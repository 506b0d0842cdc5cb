using System.ComponentModel;

namespace DorviLia.Appliance.Core.Library.Models.Join;

/// <summary>
/// Starts at 1, so default(NotificationTypes) is 0 and matches no member. Values are explicit, so
/// add new types above 16.
/// </summary>
public enum NotificationTypes
{
	[Description("One Button To Push error")]
	OBTPerror = 1,
	[Description("Endpoint Connection Error")]
	EndpointConnectionError = 2,
	[Description("Exchange Connection Error")]
	ExchangeConnectionError = 3,
	[Description("Generic Error")]
	GenericError = 4,
	[Description("VMR Provisioning Error")]
	VMRProvisioningError = 5,
	[Description("VMR De-provisioning Error")]
	VMRDeProvisioningError = 6,
	[Description("test email")]
	testMail = 7,
	[Description("A New Version of DorviLia Suite is Available")]
	NewVersionAvailable = 8,
	/// <summary>
	/// Pairs with OBTPerror (1) to report that the error has cleared.
	/// </summary>
	[Description("One Button To Push error corrected")]
	OBTPOK = 9,
	[Description("MCU Connection Error")]
	MCUConnectionError = 10,
	/// <summary>
	/// License and service contract each have an expired and an expires-soon type.
	/// </summary>
	[Description("License Expired")]
	LicenseExpired = 11,
	[Description("License Expires Soon")]
	LicenseExpiresSoon = 12,
	[Description("Service Contract Expired")]
	ServiceContractExpired = 13,
	[Description("Service Contract Expires Soon")]
	ServiceContractExpiresSoon = 14,
	[Description("Video System Time/Date issues")]
	EndpointTimeDateProblem = 15,
	/// <summary>
	/// Meant to be sent from Gateway To Connect-Hub (suite connect server).
	/// This notification enables Connect-Hub: 
	///     a.) To instruct the user - that the microsoft graph api exchange permissions are wrong.
	///     b.) Also reporting in website, the domain which has these issues.
	///     c.) Will take the data, find's the owner of the Domain, and notices them via email. 
	/// </summary>
	[Description("Missing Exchange Permissions")]
	MissingExchangePermissions = 16,

	// Notifications that 029's NotificationManager gates by their own settings.
	[Description("Appliance Down")]
	ApplianceDown = 17,
	[Description("NTP Server Down")]
	NTPDown = 18,
	[Description("Appliance Error, Restarting")]
	ApplianceErrorRestarting = 19,
	[Description("Base Machine Down")]
	BaseMachineDown = 20,
	[Description("Base Machine Error")]
	BaseMachineError = 21,
	[Description("License Invalid")]
	SynergyInvalid = 22,

	// Other names that 029 uses for the types above. Each carries the same description, since
	// Enum.GetName may return either name.
	[Description("Exchange Connection Error")]
	CALENDAR_ERROR = ExchangeConnectionError,
	[Description("VMR Provisioning Error")]
	ProvisioningError = VMRProvisioningError,
	[Description("VMR De-provisioning Error")]
	DeProvisioningError = VMRDeProvisioningError,
	[Description("License Expired")]
	SynergyExpired = LicenseExpired,
	[Description("Missing Exchange Permissions")]
	SERVICE_ACCOUNT_PERMISSIONS_ISSUE = MissingExchangePermissions
}
