/*
 * Serves V4 customer SIP domain get, save and delete requests, converting between the V4 API item
 * type and the repository's CustomerSipDomainItem and row types. Get and save set StatusCode to OK
 * through the ConnectConfigurationResponseBaseV1 base type, and delete returns nothing. On save, a
 * PostgreSQL unique violation becomes a duplicate-domain message, as in the V1 handler, while
 * other exceptions are rethrown unchanged.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public class CustomerSipDomainApiHandlerV4 : ICustomerSipDomainApiHandlerV4
{
	private readonly ICustomerSipDomainRepository _repository;

	public CustomerSipDomainApiHandlerV4(ICustomerSipDomainRepository repository)
	{
		_repository = repository;
	}

	public async Task<CustomerSipDomainGetResponseV4> CustomerSipDomainGet(CustomerSipDomainGetRequestV4 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException();
		}
		List<CustomerSipDomainItemV4> items = (from r in await _repository.GetCustomerSipDomainsForSingleTenant(message?.TenantId)
			select new CustomerSipDomainItemV4
			{
				Id = r.Id,
				TenantId = r.TenantId,
				FromSipDomain = r.FromSipDomain
			}).ToList();
		CustomerSipDomainGetResponseV4 response = new CustomerSipDomainGetResponseV4
		{
			SipDomains = items
		};
		((ConnectConfigurationResponseBaseV1)response).StatusCode = System.Net.HttpStatusCode.OK;
		return response;
	}

	public async Task<CustomerSipDomainSaveResponseV4> CustomerSipDomainSave(CustomerSipDomainSaveRequestV4 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException("message");
		}
		if (message.ItemToSave == null)
		{
			throw new ArgumentNullException("message.ItemToSave");
		}
		try
		{
			// ItemToSave has already been checked for null, so plain member access is enough here;
			// only Id, TenantId and FromSipDomain are passed to the repository.
			CustomerSipDomainItem itemToSave = new CustomerSipDomainItem
			{
				Id = message.ItemToSave.Id,
				TenantId = message.ItemToSave.TenantId,
				FromSipDomain = message.ItemToSave.FromSipDomain
			};
			// Only a PostgresException thrown by this call can reach the catch block below.
			CustomerSipDomainRow row = await _repository.SaveCustomerSipDomainItem(itemToSave);
			CustomerSipDomainSaveResponseV4 response = new CustomerSipDomainSaveResponseV4
			{
				ItemAfterSave = new CustomerSipDomainItemV4
				{
					Id = row.Id,
					TenantId = row.TenantId,
					FromSipDomain = row.FromSipDomain
				}
			};
			((ConnectConfigurationResponseBaseV1)response).StatusCode = System.Net.HttpStatusCode.OK;
			return response;
		}
		catch (Npgsql.PostgresException ex)
		{
			// Uses the same SQLSTATE 23505 unique-violation check as the V1 handler. The message
			// quotes the requested FromSipDomain from the V4 item.
			if ((ex.Data?[(object)"SqlState"] as string) == "23505")
			{
				throw new Exception("Sip domain '" + message?.ItemToSave?.FromSipDomain + "' already exists.");
			}
			throw;
		}
	}

	public async Task CustomerSipDomainDelete(CustomerSipDomainDeleteRequestV4 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException();
		}
		// When the request's Id has no value, -1 is passed as the item id.
		await _repository.DeleteCustomerSipDomainItem(message?.TenantId, message?.Id ?? (-1));
	}
}
