/*
 * Resolves a tenant id from a SIP From URI by calling the domain tenant lookup service
 * synchronously and wrapping its result in an already completed task.
 */
using DorviLia.FC.Services;

namespace DorviLia.FC.Library.Helpers
{
    public class SipFromUriMatcher : ISipFromUriMatcher
    {
		private readonly IDomainTenantLookupService _domainTenantLookupService;

		public SipFromUriMatcher(IDomainTenantLookupService domainTenantLookupService)
		{
			_domainTenantLookupService = domainTenantLookupService;				
		}

		public Task<string> GetTenantId(string sipFromUri)
		{
			return Task.FromResult(_domainTenantLookupService.GetTenantIdByCallingSip(sipFromUri));
		}
    }
}
