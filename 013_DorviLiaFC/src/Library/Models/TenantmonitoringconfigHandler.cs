/*
 * Keeps the list of monitored tenant ids that PeriodicWebMethodCallLogger queries. An instance
 * made with the public constructor re-reads the MONITORED_TENANTS environment variable on every
 * query, but rebuilds the list only when the variable's raw text has changed. A change therefore
 * takes effect on the next query. GetInstanceForUnittests instead fixes the list from a given
 * string and never reads the environment.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.FC.Library.Models
{
    public class TenantmonitoringconfigHandler
    {
        readonly ILogger<TenantmonitoringconfigHandler> _logger;
        readonly List<string> _monitoredTenantIds = new ();
        readonly object _monitoredTenantIdsLock = new object();
        string? _lastCheckedTenantIds;
        readonly bool _useEnvironmentvariable;

        public TenantmonitoringconfigHandler(ILogger<TenantmonitoringconfigHandler> logger)
        {
            _useEnvironmentvariable = true;
            _logger = logger;
        }

        /// <summary>
        /// Each comma-separated part is trimmed and added, empty parts included. The logger stays
        /// null, which holds because only the environment path uses it.
        /// </summary>
        private TenantmonitoringconfigHandler(string tenantIds)
        {
            var parts = tenantIds.Split(',');
            foreach (var part in parts)
                _monitoredTenantIds.Add(part.Trim()); 
            _useEnvironmentvariable = false;
            _logger = null!;
        }

        public static TenantmonitoringconfigHandler GetInstanceForUnittests(string tenantIds)
        {
            return new TenantmonitoringconfigHandler(tenantIds);
        }

        public List<string> MonitoredTenants()
        {
            if (_useEnvironmentvariable)
                RefreshListIfEnvironmentvariableIsChanged();
            // Returns a new sorted list, so callers can change it without touching the stored ids.
            return _monitoredTenantIds.Order().ToList();
        } 

        public bool IsMonitored(string tenantId)
        {
            if (_useEnvironmentvariable)
                RefreshListIfEnvironmentvariableIsChanged();
            // Exact, case-sensitive match against the trimmed ids.
            return _monitoredTenantIds.Contains(tenantId);
        }

        private void RefreshListIfEnvironmentvariableIsChanged()
        {
            try
            {
                lock (_monitoredTenantIdsLock)
                {
                    var newValue = Environment.GetEnvironmentVariable("MONITORED_TENANTS");
                    RefreshListIfDifferent(newValue);
                }
            }
            catch (Exception ex)
            {
                // If reading fails, the previous list stays in use.
                _logger.JalviviaWarning($"Failed with '{ex.Message}' when trying to refresh list of monitored tenants. Keeping existing list.");
            }
        }

        private void RefreshListIfDifferent(string? newValue)
        {
            // Compares the raw text, so even a whitespace-only change rebuilds the list.
            // _lastCheckedTenantIds starts null, so an unset variable leaves the list empty.
            if (newValue != _lastCheckedTenantIds)
            {
                _lastCheckedTenantIds = newValue;

                _monitoredTenantIds.Clear();

                if (string.IsNullOrEmpty(_lastCheckedTenantIds) == false)
                {
                    // Example: " t2, t1 ,," yields t2 and t1, because blank parts are skipped.
                    var parts = _lastCheckedTenantIds.Split(',');
                    foreach (var part in parts)
                    {
                        if (string.IsNullOrWhiteSpace(part) == false)
                            _monitoredTenantIds.Add(part.Trim());
                    }
                }
            }
        }
    }
}
