/*
 * Counts web method calls made for monitored tenants and writes one summary log entry per
 * interval. MarkCalled asks TenantmonitoringconfigHandler whether the tenant is monitored, records
 * the call, and then LogIfTimeForIt checks the clock. There is no timer, so a summary is written
 * only from inside a MarkCalled call for a monitored tenant. CreateLogMessage builds the text by
 * walking every monitored tenant through CreateLogSegmentForTenant and then
 * AddLogSegmentForOneMethod, after which the recorded calls are cleared.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.DateAndTime;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorviLia.FC.Library.Models
{
    public class PeriodicWebMethodCallLogger
    {
        TenantmonitoringconfigHandler _tenantmonitoringconfigHandler;
        ILogger<PeriodicWebMethodCallLogger> _logger;
        /// <summary>
        /// Length of one reporting window. It is one minute unless OverrideIntervalBetweenLogging
        /// changes it, and it is also printed in the summary header.
        /// </summary>
        TimeSpan _intervalBetweenLoggMessages;
        /// <summary>
        /// Earliest UTC time for the next summary. Starting at DateTime.MinValue makes the first
        /// monitored call log at once, with only that call in the summary.
        /// </summary>
        DateTime _nextLogTime;
        /// <summary>
        /// Calls recorded since the last summary; the list is emptied each time a summary is
        /// written.
        /// </summary>
        readonly List<CallToWebServiceInfo> _calls;
        public PeriodicWebMethodCallLogger(TenantmonitoringconfigHandler tenantmonitoringconfigHandler, ILogger<PeriodicWebMethodCallLogger> logger)
        {
            _tenantmonitoringconfigHandler = tenantmonitoringconfigHandler;
            _logger = logger;
            _intervalBetweenLoggMessages = TimeSpan.FromMinutes(1);
            _nextLogTime = DateTime.MinValue;
            _calls = new List<CallToWebServiceInfo>();
        }

        /// <summary>
        /// The _nextLogTime already set is kept, so the new length applies from the next window on.
        /// The next header still shows the new value.
        /// </summary>
        public void OverrideIntervalBetweenLogging(TimeSpan timeSpan)
        {
            _intervalBetweenLoggMessages = timeSpan;
        }

        /// <summary>
        /// Calls for tenants that are not monitored are dropped without being stored. A null
        /// itemsReturnedFromWebservice means no item count: such calls add to the totals but not to
        /// min and max.
        /// </summary>
        public void MarkCalled(string tenantId, string webMethodName, int? itemsReturnedFromWebservice=null)
        {
            try
            {
                if (_tenantmonitoringconfigHandler.IsMonitored(tenantId) == true)
                {
                    _calls.Add(new CallToWebServiceInfo()
                    {
                        Called = DateTime.UtcNow,
                        TenantId = tenantId,
                        WebServiceName = webMethodName,
                        ItemsReturned = itemsReturnedFromWebservice,
                    });
                    LogIfTimeForIt();
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported as a warning and not thrown to the caller, including a
                // failure in the monitoring check or in writing the summary.
                _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to handle tenant-extra-logging.");
            }
        }

        private void LogIfTimeForIt()
        {
            if (DateTime.UtcNow >= _nextLogTime)
            {
                // The deadline is reset from now, not from the old deadline. Example: with a
                // deadline of 12:00, a call at 12:03 and a one-minute interval, the next deadline
                // is 12:04.
                _nextLogTime = DateTime.UtcNow.Add(_intervalBetweenLoggMessages);


                var logMessage = CreateLogMessage();

                _logger.JalviviaInformation(logMessage);
                // Clearing after logging starts the next window empty, so each call appears in one
                // summary only.
                _calls.Clear();
            }
        }

        /// <summary>
        /// Works on a copy of the recorded calls and does not clear them, so it can also be called
        /// on its own.
        /// </summary>
        public string CreateLogMessage()
        {
            var calls = _calls.ToList();

            var sb = new StringBuilder();
            sb.Append($"PERIODIC LOGGING OF WEB SERVICE CALLS FROM MONITORED TENANTS LAST {DatetimeStringHelper.TimespantoCompact(_intervalBetweenLoggMessages, true)}");
            sb.Append(Environment.NewLine);

            // Every monitored tenant gets a segment, even one with no calls. Calls from tenants
            // that are no longer on the list are not printed.
            var tenantsList = _tenantmonitoringconfigHandler.MonitoredTenants();
            foreach (var tenantId in tenantsList)
            {
                sb.Append('-', 60);
                sb.Append(Environment.NewLine);
                CreateLogSegmentForTenant(calls, tenantId, sb);
            }
            // The header and every segment end in a newline, so this strips exactly the final one.
            sb.Remove(sb.Length - Environment.NewLine.Length, Environment.NewLine.Length);

            return sb.ToString();
        }

        private void CreateLogSegmentForTenant(List<CallToWebServiceInfo> calls, string tenantId, StringBuilder sb)
        {
            var callsForTenant = calls.Where(call => call.TenantId == tenantId).ToList();
            var numCallsForTenant = callsForTenant.Count();
            sb.Append("TenantId: ");
            sb.Append(tenantId);
            sb.Append(Environment.NewLine);
            if (numCallsForTenant == 0)
                sb.Append("** ZERO CALLS FROM THIS TENANT **)");
            else
            {
                sb.Append("Total calls from this tenant on all logged web methods: ");
                sb.Append(numCallsForTenant.ToString());
            }
            sb.Append(Environment.NewLine);

            // Each distinct method name gets one line, in sorted order.
            var webMethodNames = callsForTenant.Select(c => c.WebServiceName).Distinct().OrderBy(x => x).ToList();
            foreach (var webMethodName in webMethodNames)
                AddLogSegmentForOneMethod(callsForTenant, webMethodName, sb);
        }

        private void AddLogSegmentForOneMethod(List<CallToWebServiceInfo> callsForTenant, string? webMethodName, StringBuilder sb)
        {
            var callsForTenantForMethod = callsForTenant.Where(x => x.WebServiceName == webMethodName);
            sb.Append("  - web method '");
            sb.Append(webMethodName);
            sb.Append("' (total calls=");
            sb.Append(callsForTenantForMethod.Count());
            // Only calls that reported an item count feed min and max. Example: counts 3, none and
            // 7 print total calls=3, min=3, max=7. With no counts at all, the min/max part is left
            // out.
            var returnedItems = callsForTenantForMethod.Where(call => call.ItemsReturned.HasValue).Select(call => call.ItemsReturned!.Value).ToList();
            if (returnedItems.Count > 0)
            {
                var maxReturn = returnedItems.Select(c => c).Max();
                var minReturn = returnedItems.Select(c => c).Min();
                sb.Append(", returned items: min=");
                sb.Append(minReturn);
                sb.Append(", max=");
                sb.Append(maxReturn);
            }
            sb.Append(')');
            sb.Append(Environment.NewLine);
        }

        /// <summary>
        /// Pads value with spaces up to fixedWidth or cuts it to that length. Example: with width
        /// 5, "ab" becomes "ab   " and "abcdefg" becomes "abcde".
        /// </summary>
        private void AppendFixed(StringBuilder sb, int fixedWidth, string value)
        {
            if (value.Length >= fixedWidth)
            {
                sb.Append(value.Substring(0, fixedWidth));
                return;
            }
            sb.Append(value);
            sb.Append(' ', fixedWidth - value.Length);
        }

        /// <summary>
        /// One recorded call; Called holds the UTC time at which it was marked.
        /// </summary>
        private class CallToWebServiceInfo
        {
            public DateTime Called { get; set; }
            public string? TenantId { get; set; }
            public string? WebServiceName { get; set; }
            public int? ItemsReturned { get; set; }

        }
    }
}
