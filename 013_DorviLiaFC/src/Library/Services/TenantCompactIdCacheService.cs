/*
 * Keeps an in-memory copy of all active tenant compact ids and maps a compact id to its tenant id.
 * As a hosted background service, it loads the list once when ExecuteAsync starts, then again on
 * each PeriodicTimer tick, five minutes apart unless overridden. Each refresh replaces the whole
 * collection under _refreshLock, and lookups take the same lock, so a reader sees either the old
 * list or the new one, never a mix.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;
using DorviLia.FC.Library.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.FC.Library.Services
{
   public class TenantCompactIdCacheService : BackgroundService, ITenantCompactIdCacheService
   {
      private ISynergyConnectRepository synergyConnectRepository;
      private ILogger<TenantCompactIdCacheService> log;
      private readonly TimeSpan _refreshInterval;
      private readonly Lock _refreshLock;

      private IReadOnlyCollection<ServiceProviderTenantCompactId> _cachedCompactIds;

      public TenantCompactIdCacheService(ISynergyConnectRepository repository, ILogger<TenantCompactIdCacheService> logger, TimeSpan? overriddenRefreshInterval = null)
      {
         synergyConnectRepository = repository;
         log = logger;
         _refreshInterval = overriddenRefreshInterval ?? TimeSpan.FromMinutes(5);
         _refreshLock = new ();
         // Empty until the first refresh completes, so early lookups return the fallback id.
         _cachedCompactIds = [];
      }

      public string GetTenantIdByCompactId(string compactTenantId)
      {
         string _result = null;
         using (_refreshLock.EnterScope())
         {
            var compactId = _cachedCompactIds.FirstOrDefault(compactId => compactId.Id == compactTenantId);
            if (compactId != null)
            {
               _result = compactId.TenantId;
            }

         }

         // An unknown or null compact id, or a cache not yet loaded, yields the literal
         // "unknown-tenant-id", so callers never get null.
         return _result ?? "unknown-tenant-id";
      }

      protected override async Task ExecuteAsync(CancellationToken stoppingToken)
      {
         await RefreshCacheAsync();

         using var timer = new PeriodicTimer(_refreshInterval);

         try
         {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
               await RefreshCacheAsync();
            }
         }
         catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
         {
            log.JalviviaInformation("TenantCompactIdCacheService background task stopped");
         }

      }
      private async Task RefreshCacheAsync()
      {
         // The repository call is awaited before the lock is taken, so the lock stays free while
         // the database is read.
         IEnumerable<ServiceProviderTenantCompactId> tenantCompactIds = await synergyConnectRepository.GetAllActiveTenantCompactIds();

         try
         {
            using(_refreshLock.EnterScope())
            {
               _cachedCompactIds = [.. tenantCompactIds];
            }      
         }
         catch (Exception ex)
         {
            log.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to refresh the tenant cache.");
         }

      }
   }

}
