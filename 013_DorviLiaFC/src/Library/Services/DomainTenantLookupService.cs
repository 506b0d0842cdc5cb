/*
 * Resolves a tenant id from a caller's SIP URI using an in-memory list of customer SIP domains. A
 * background loop reloads that list from the repository at start and then every refresh interval,
 * five minutes unless overridden. A lock guards only reads of the list and swaps of its reference,
 * so lookups never see a half-built list. A failed reload keeps the previous list.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;
using DorviLia.FC.Services;

namespace DorviLia.FC.Library.Services;

public class DomainTenantLookupService : BackgroundService, IDomainTenantLookupService
{
	private ICustomerSipDomainRepository _repository;
	private ILogger<DomainTenantLookupService> _logger;
	private readonly TimeSpan _refreshInterval;

	private readonly Lock _refreshLock;
	private IReadOnlyCollection<CustomerSipDomainItem> _cachedSipDomains;

	public DomainTenantLookupService(ICustomerSipDomainRepository repository, ILogger<DomainTenantLookupService> logger, TimeSpan? overriddenRefreshInterval = null)
	{
		_repository = repository;
		_logger = logger;
		_refreshInterval = overriddenRefreshInterval ?? TimeSpan.FromMinutes(5);
		_refreshLock = new Lock();
		_cachedSipDomains = [];
	}

	public string GetTenantIdByCallingSip(string callerSipUri, CancellationToken cancellationToken = default)
	{
		var callerSip = UriHelper.Wash(callerSipUri);
		// The domain is lowercased and compared exactly, so a row matches only if its
		// FromSipDomain equals the lowercased domain.
		var domain = UriHelper.TryExtractDomainFromSipUri(callerSip)?.ToLower();

		if (domain == null)
		{
			throw new ArgumentException($"Calling SIP '{callerSipUri}' is not a valid SIP.");
		}

		string tenantId;

		using (_refreshLock.EnterScope())
		{
			tenantId = _cachedSipDomains
				.Where(x => x.FromSipDomain == domain)
				.Select(x => x.TenantId)
				.FirstOrDefault();
		}

		// When nothing matches, including before the first refresh fills the initially empty
		// cache, this fallback is returned instead of null.
		return tenantId ?? "unknown-tenant-id";
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		await RefreshCacheAsync();
		var timer = new PeriodicTimer(_refreshInterval);



		try
		{
			while (
				await
					timer
						.WaitForNextTickAsync(
							stoppingToken))
			{
				await RefreshCacheAsync();
			}
		}
		catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
		{
			_logger.JalviviaInformation("TenantLookupService background task stopped");
		}
		finally
		{
			timer.Dispose();
		}
	}

	private async Task RefreshCacheAsync()
	{
		try
		{
			// The new list is built outside the lock, so the lock is held only for the reference
			// swap.
			var dbRows = (await _repository.GetAllCustomerSipDomains())
				.Select(row => new CustomerSipDomainItem(row))
				.ToList();

			using (_refreshLock.EnterScope())
			{
				_cachedSipDomains = dbRows;
			}
		}
		catch (Exception e)
		{
			_logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to refresh the tenant/customer sip domains cache.");
		}


	}
}
