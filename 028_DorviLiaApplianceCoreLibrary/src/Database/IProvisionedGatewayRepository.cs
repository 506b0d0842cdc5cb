namespace DorviLia.Appliance.Core.Library.Database;

/// <summary>
/// Three lookup keys: id, full provisioning uri, or the uri part before the domain, so a gateway is
/// still found after a domain change.
/// </summary>
public interface IProvisionedGatewayRepository
{
	void Upsert(ProvisionedGateway provisionedGateway);

	/// <summary>
	/// Get a ProvisionedGateway by passing the Uri supplied to Suite Connect Cloud when the gateway was provisioned
	/// </summary>
	ProvisionedGateway Get(string id);

	Task<ProvisionedGateway> GetAsync(string id);

	/// <summary>
	/// Pass the Uri supplied to Suite Connect Cloud when the gateway was provisioned
	/// </summary>
	ProvisionedGateway GetByUri(string uri);

	/// <summary>
	/// Allows finding a previously provisioned gateway even if the domain has changed since provisioning.
	/// Pass the Uri supplied to Suite Connect Cloud when the gateway was provisioned - before the domain part of the uri
	/// </summary>
	ProvisionedGateway FindByUriBeforeDomain(string uriWithoutDomain);

	/// <summary>
	/// Return a list of ProvisionedGateway's that are configured to allow a scheduled meeting to be routed to.
	/// </summary>
	Task<List<ProvisionedGateway>> GetByScheduledMeetingId(string scheduledMeetingId);

	/// <summary>
	/// Delete the gateway from the list of provisioned gateways
	/// </summary>
	ProvisionedGateway Delete(string id);
}
