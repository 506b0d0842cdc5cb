/*
 * Sends tenant configuration requests for customer SIP domains and the calling SIP whitelist as
 * RabbitMQ RPC calls and returns the typed replies. Each public method wraps its arguments in a
 * versioned request message and passes it to SendAndValidateResult. That method sends it through
 * the single shared RabbitRpcClient, waits for the matching response and turns a reported failure
 * into an exception. The get methods replace a null result with an empty list, and the save
 * methods return the response's ItemAfterSave.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Messages;
using DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;
using DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;

namespace DorviLia.FC.Library.ConnectConfiguration.Client;

public class TenantConfigurationRabbitClient : ITenantConfigurationRabbitClient
{
	private readonly RabbitRpcClient _rabbitRpcClient;

	public TenantConfigurationRabbitClient(IRabbitClient rabbitClient, ILoggerFactory loggerFactory)
	{
		// Requests are published to the "tenant_configuration" exchange, declared as fanout; a
		// fanout exchange copies each message to every bound queue and ignores the routing key.
		PublisherInfo publisherInfo = new PublisherInfo
		{
			ExchangeName = "tenant_configuration",
			ExchangeType = "fanout"
		};
		// One RPC client is built here and reused for every request this instance sends.
		_rabbitRpcClient = new RabbitRpcClient(rabbitClient, publisherInfo, loggerFactory, null, null);
	}

	public async Task<List<CustomerSipDomainItem>> GetCustomerSipDomainItemsV1(string tenantId)
	{
		CustomerSipDomainGetRequestV1 request = new CustomerSipDomainGetRequestV1(tenantId);
		// When the awaited result is null, the null-conditional chain yields a new empty list, so
		// callers can enumerate the result without a null check.
		return (await SendAndValidateResult<CustomerSipDomainGetRequestV1, CustomerSipDomainGetResponseV1>(request))?.SipDomains ?? new List<CustomerSipDomainItem>();
	}

	public async Task DeleteCustomerSipDomainItemV1(string tenantId, int itemId)
	{
		CustomerSipDomainDeleteRequestV1 request = new CustomerSipDomainDeleteRequestV1(tenantId, itemId);
		// Nothing is returned, but the call is still awaited so that a failed response comes back
		// to the caller as an exception.
		await SendAndValidateResult<CustomerSipDomainDeleteRequestV1, CustomerSipDomainDeleteResponseV1>(request);
	}

	public async Task<CustomerSipDomainItem> SaveCustomerSipDomainItemV1(CustomerSipDomainItem item)
	{
		CustomerSipDomainSaveRequestV1 request = new CustomerSipDomainSaveRequestV1(item);
		return (await SendAndValidateResult<CustomerSipDomainSaveRequestV1, CustomerSipDomainSaveResponseV1>(request)).ItemAfterSave;
	}

	public async Task<List<CallingSipWhitelistitem>> GetCallingSipWhitelistV1(string tenantId)
	{
		CallingSipWhitelistGetRequestV1 request = new CallingSipWhitelistGetRequestV1(tenantId);
		return (await SendAndValidateResult<CallingSipWhitelistGetRequestV1, CallingSipWhitelistGetResponseV1>(request))?.WhitelistedSips ?? new List<CallingSipWhitelistitem>();
	}

	public async Task DeleteCallingSipWhitelistItemV1(string tenantId, int itemId)
	{
		CallingSipWhitelistDeleteRequestV1 request = new CallingSipWhitelistDeleteRequestV1(tenantId, itemId);
		await SendAndValidateResult<CallingSipWhitelistDeleteRequestV1, CallingSipWhitelistDeleteResponseV1>(request);
	}

	public async Task<CallingSipWhitelistitem> SaveCallingSipWhitelistItemV1(CallingSipWhitelistitem item)
	{
		CallingSipWhitelistSaveRequestV1 request = new CallingSipWhitelistSaveRequestV1(item);
		return (await SendAndValidateResult<CallingSipWhitelistSaveRequestV1, CallingSipWhitelistSaveResponseV1>(request)).ItemAfterSave;
	}

	private async Task<TResponse> SendAndValidateResult<TRequest, TResponse>(TRequest request) where TResponse : ITenantConfigurationResponse
	{
		// Every request type in this class goes through this single call with the same 4000
		// argument, so changing it here changes all six operations at once.
		TResponse response = await _rabbitRpcClient.RequestAsync<TRequest, TResponse>(request, 4000);
		// Failures reported inside a response surface here as exceptions, so the public methods
		// only ever read fields of a response that passed this check.
		response.ThrowIfFailure();
		return response;
	}
}
