/*
 * Handles V1 customer SIP domain get, save and delete messages against the customer SIP domain
 * repository and wraps each result in a V1 response with status OK. A null message throws
 * ArgumentNullException. On save, a PostgreSQL unique violation is turned into a readable
 * duplicate-domain error, and every other database error passes through unchanged.
 */
using System.Net;
using Npgsql;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public class CustomerSipDomainApiHandlerV1 : ICustomerSipDomainApiHandlerV1
{
	private readonly ICustomerSipDomainRepository _repository;

	public CustomerSipDomainApiHandlerV1(ICustomerSipDomainRepository repository)
	{
		_repository = repository;
	}

	public async Task<CustomerSipDomainGetResponseV1> CustomerSipDomainGetV1(CustomerSipDomainGetRequestV1 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException();
		}
		// Each repository row becomes a CustomerSipDomainItem through that type's row constructor;
		// an empty result gives an empty SipDomains list.
		List<CustomerSipDomainItem> customerSipDomainItems = (from r in await _repository.GetCustomerSipDomainsForSingleTenant(message?.TenantId)
			select new CustomerSipDomainItem(r)).ToList();
		return new CustomerSipDomainGetResponseV1
		{
			SipDomains = customerSipDomainItems,
			StatusCode = HttpStatusCode.OK
		};
	}

	public async Task<CustomerSipDomainSaveResponseV1> CustomerSipDomainSaveV1(CustomerSipDomainSaveRequestV1 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException();
		}
		try
		{
			CustomerSipDomainRow row = await _repository.SaveCustomerSipDomainItem(message?.ItemToSave);
			return new CustomerSipDomainSaveResponseV1
			{
				ItemAfterSave = new CustomerSipDomainItem(row),
				StatusCode = HttpStatusCode.OK
			};
		}
		catch (PostgresException ex)
		{
			// SQLSTATE 23505 is PostgreSQL's unique_violation code, read here from the exception's
			// Data under "SqlState". For example, saving a FromSipDomain of "abc" that breaks a
			// unique constraint produces "Sip domain 'abc' already exists."
			if ((ex.Data?[(object)"SqlState"] as string) == "23505")
			{
				throw new Exception("Sip domain '" + message?.ItemToSave?.FromSipDomain + "' already exists.");
			}
			// A bare throw rethrows the original exception and keeps its stack trace.
			throw;
		}
	}

	public async Task<CustomerSipDomainDeleteResponseV1> CustomerSipDomainDeleteV1(CustomerSipDomainDeleteRequestV1 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException();
		}
		// Passes -1 as the id when the message's Id has no value.
		await _repository.DeleteCustomerSipDomainItem(message?.TenantId, message?.Id ?? (-1));
		return new CustomerSipDomainDeleteResponseV1
		{
			StatusCode = HttpStatusCode.OK
		};
	}
}
