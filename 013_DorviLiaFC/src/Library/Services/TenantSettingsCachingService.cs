/*
 * Caches every tenant setting row in memory and answers per-tenant lookups from that copy. The
 * first load runs in StartAsync before base.StartAsync, so the host waits for it and the cache is
 * filled before ExecuteAsync begins. After that, a PeriodicTimer reloads it every three minutes
 * unless overridden. A refresh swaps the whole collection under _refreshLock, and both readers
 * hold that lock while they query.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.FC.Library.Services
{

   public class TenantSettingsCachingService : BackgroundService, ITenantSettingsCachingService
   {
      private ITenantSettingsRepository tenantSettingsRepository;
      private ILogger<TenantSettingsCachingService> log;
      private readonly TimeSpan _refreshInterval;
      private readonly Lock _refreshLock;

      private IReadOnlyCollection<TenantSettingRow> _tenantSettingsCache;

      public TenantSettingsCachingService(ITenantSettingsRepository repository, ILogger<TenantSettingsCachingService> logger, TimeSpan? overriddenRefreshInterval = null)
      {
         tenantSettingsRepository = repository;
         log = logger;
         _refreshInterval = overriddenRefreshInterval ?? TimeSpan.FromMinutes(3);
         _refreshLock = new ();
         _tenantSettingsCache = [];
      }

      public bool GetIsJoinByIdAndPasswordEnabled(string tenantId, string settingKey)
      {
         // Both arguments must be non-blank; whitespace-only values also throw
         // ArgumentNullException.
         if (string.IsNullOrWhiteSpace(tenantId))
         {
            throw new ArgumentNullException(nameof(tenantId));
         }

         if (string.IsNullOrWhiteSpace(settingKey))
         {
            throw new ArgumentNullException(nameof(settingKey));
         }

         using (_refreshLock.EnterScope())
         {
            var tenantSettingRow = _tenantSettingsCache.FirstOrDefault(setting => setting.TenantId == tenantId && setting.SettingKey == settingKey);
            // Only the first row with this tenant and this exact key is read. bool.TryParse
            // accepts "true" or "false" in any case, so "True" gives true; a missing row, or a
            // value such as "1" or "yes", gives false.
            if (tenantSettingRow != null && bool.TryParse(tenantSettingRow.SettingValue, out bool joinByIdAndPasswordEnabled))
            {
               return joinByIdAndPasswordEnabled;
            }

            return false;
         }
      }

      public IReadOnlyDictionary<string, string> GetSettingsByPrefix(string tenantId, string settingKeyPrefix)
      {
         if (string.IsNullOrWhiteSpace(tenantId))
         {
            throw new ArgumentNullException(nameof(tenantId));
         }

         if (string.IsNullOrWhiteSpace(settingKeyPrefix))
         {
            throw new ArgumentNullException(nameof(settingKeyPrefix));
         }

         using (_refreshLock.EnterScope())
         {
            // Key prefixes compare ordinally, so case must match. The result is a new dictionary
            // built inside the lock, so later refreshes do not change it. Two rows with the same
            // key for one tenant make ToDictionary throw ArgumentException.
            return _tenantSettingsCache
               .Where(setting => setting.TenantId == tenantId && setting.SettingKey.StartsWith(settingKeyPrefix, StringComparison.Ordinal))
               .ToDictionary(setting => setting.SettingKey, setting => setting.SettingValue);
         }
      }

      public override async Task StartAsync(CancellationToken cancellationToken)
      {
         // Awaited before base.StartAsync, so the first load is complete before ExecuteAsync
         // creates the timer.
         await RefreshCacheAsync();
         await base.StartAsync(cancellationToken);
      }

      protected override async Task ExecuteAsync(CancellationToken stoppingToken)
      {
         // The first tick comes one interval after start, since StartAsync has already loaded the
         // cache.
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
            // Cancellation at shutdown ends the loop and is logged as information instead of being
            // rethrown.
            log.JalviviaInformation("TenantSettingsCachingService background task stopped");
         }
      }

      private async Task RefreshCacheAsync()
      {
         IEnumerable<TenantSettingRow> tenantSettings = await tenantSettingsRepository.GetAll();

         try
         {
            using (_refreshLock.EnterScope())
            {
               _tenantSettingsCache = [.. tenantSettings];
            }
         }
         catch (Exception exception)
         {
            log.JalviviaWarning(exception, $"Failed with '{exception.Message}' when trying to refresh the tenant cache.");
         }

      }
   }

}
