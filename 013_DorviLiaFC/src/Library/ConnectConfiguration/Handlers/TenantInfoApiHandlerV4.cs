/*
 * Builds SIP dial URIs for a tenant. It fetches the tenant's compact ids and their types from the
 * repository, reads SIP_DOMAIN from the cloud properties file and forms one "go.<id>@<domain>" URI
 * per id. The full list is returned, and GoDialUri is taken from the first entry whose type is
 * "AUTO".
 */
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;
using DorviLia.FC.Database;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public class TenantInfoApiHandlerV4 : ITenantInfoApiHandlerV4
{
	private readonly ISynergyConnectRepository _synergyConnectRepository;

	public TenantInfoApiHandlerV4(ISynergyConnectRepository synergyConnectRepository)
	{
		_synergyConnectRepository = synergyConnectRepository;
	}

	public async Task<TenantInfoGetResponseV4> TenantInfoGet(TenantInfoGetRequestV4 message)
	{
		ArgumentNullException.ThrowIfNull(message, "message");
		if (string.IsNullOrWhiteSpace(message.TenantId))
		{
			throw new ArgumentNullException("message.TenantId");
		}
		var ids = await _synergyConnectRepository.GetServiceProviderCompactTenantIds(message.TenantId);
		// The properties file is read again on every call. If the file handler returns null or the
		// setting is blank, the check below throws.
		string sipDomain = CloudpropertiesFilehandler.GetReadonlyfilehandler_andReadfileNow()?.SIP_DOMAIN;
		if (string.IsNullOrWhiteSpace(sipDomain))
		{
			throw new Exception("SIP_DOMAIN not found");
		}
		// For example, compact id 42 gives DialUri "go.42@" followed by the configured SIP domain.
		List<TenantDialUriInfoV4> tenantDialUriInfoV4List = ids.Select((x) => new TenantDialUriInfoV4
		{
			CompactTenantId = x.Id,
			Type = x.Type,
			DialUri = "go." + x.Id + "@" + sipDomain
		}).ToList();
		return new TenantInfoGetResponseV4
		{
			TenantId = message.TenantId,
			GoDialUri = (tenantDialUriInfoV4List.FirstOrDefault((x) => string.Equals(x.Type, "AUTO", StringComparison.OrdinalIgnoreCase))?.DialUri ?? null),
			GoDialUris = tenantDialUriInfoV4List
		};
	}
}
