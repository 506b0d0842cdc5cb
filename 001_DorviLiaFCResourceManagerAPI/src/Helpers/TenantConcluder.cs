/*
 * Decides which tenant an incoming call belongs to by trying sources in a fixed order and
 * returning the first usable answer. A quick connect call with a theme suffix is resolved through
 * the compact tenant ID cache. Next the caller's SIP URI is looked up among registered Connect
 * devices, then by SIP domain, and only after these does the provisioned meeting's tenant apply.
 * Empty results and the "unknown-tenant-id" sentinel count as misses, and that same sentinel is
 * returned when nothing matches. Each outcome is logged at debug level with its source.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Library.Services;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.FC.Library.Database;
using DorviLia.FC.Services;
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.ResourceManagerAPI.Helpers;

public class TenantConcluder : ITenantConcluder
{
    private readonly ITenantCompactIdCacheService _tenantCachingService;
    private readonly IDomainTenantLookupService _lookupService;
    private readonly IConnectDevicesRepository _connectDevicesRepository;
    private readonly ILogger<TenantConcluder> _logger;

    public TenantConcluder(ITenantCompactIdCacheService tenantCachingService, IDomainTenantLookupService lookupService, IConnectDevicesRepository connectDevicesRepository, ILogger<TenantConcluder> logger)
    {
        _tenantCachingService = tenantCachingService;
        _lookupService = lookupService;
        _connectDevicesRepository = connectDevicesRepository;
        _logger = logger;
    }

    /// <summary>
    /// Caller-based sources come before provisionedMeeting. A caller whose device or domain maps to
    /// tenant A, calling a meeting provisioned under tenant B, therefore resolves to A.
    /// </summary>
    public async Task<string> GetTenantIdForCall(ConnectUriDetails uriDetails, string fromUri, GatewayCall? provisionedMeeting = null)
    {
        if (IsGoCallAndHasDialSuffix(uriDetails))
        {
            var resolvedTenantIdFromSuffix = _tenantCachingService!.GetTenantIdByCompactId(uriDetails.QuickConnectInfo!.QuickConnectThemeSuffix!);
            // A suffix the cache does not resolve falls through to the device lookup instead of
            // ending the search.
            if (!string.IsNullOrEmpty(resolvedTenantIdFromSuffix) && resolvedTenantIdFromSuffix != "unknown-tenant-id")
            {
                _logger.JalviviaDebug("TenantConcluder returning tenant '{TenantId}' from compact tenant id suffix '{CompactTenantId}' for caller '{FromUri}'.", new object[] { resolvedTenantIdFromSuffix, uriDetails.QuickConnectInfo!.QuickConnectThemeSuffix!, fromUri });
                return resolvedTenantIdFromSuffix;
            }
        }

        // This is the only awaited lookup; the suffix and domain lookups are synchronous calls.
        var resolvedTenantIdFromConnectDevice = await _connectDevicesRepository.GetTenantIdBySipUri(fromUri);
        if (!string.IsNullOrEmpty(resolvedTenantIdFromConnectDevice) && resolvedTenantIdFromConnectDevice != "unknown-tenant-id")
        {
            _logger.JalviviaDebug("TenantConcluder returning tenant '{TenantId}' from registered Connect device for caller '{FromUri}'.", new object[] { resolvedTenantIdFromConnectDevice, fromUri });
            return resolvedTenantIdFromConnectDevice;
        }

        var resolvedTenantIdFromDomainLookup = _lookupService.GetTenantIdByCallingSip(fromUri);
        if (!string.IsNullOrEmpty(resolvedTenantIdFromDomainLookup) && resolvedTenantIdFromDomainLookup != "unknown-tenant-id")
        {
            _logger.JalviviaDebug("TenantConcluder returning tenant '{TenantId}' from SIP domain lookup for caller '{FromUri}'.", new object[] { resolvedTenantIdFromDomainLookup, fromUri });
            return resolvedTenantIdFromDomainLookup;
        }

        if (provisionedMeeting != null)
        {
            _logger.JalviviaDebug("TenantConcluder returning tenant '{TenantId}' from provisioned meeting '{GatewayCallId}' for caller '{FromUri}'.", new object[] { provisionedMeeting.TenantId!, provisionedMeeting.Id!, fromUri });
            return provisionedMeeting.TenantId!;
        }

        _logger.JalviviaDebug("TenantConcluder returning unknown tenant id for caller '{FromUri}'.", new object[] { fromUri });
        return "unknown-tenant-id";
    }

    /// <summary>
    /// True only for a quick connect call that carries a non-empty theme suffix. A null
    /// QuickConnectInfo gives false, so the caller only reads QuickConnectInfo and its suffix after
    /// this returns true.
    /// </summary>
    private bool IsGoCallAndHasDialSuffix(ConnectUriDetails uriDetails)
    {
        if (uriDetails.QuickConnectInfo != null)
        {
            var isGoCallAndHasDialSuffix = uriDetails.QuickConnectInfo.IsQuickConnect && !string.IsNullOrEmpty(uriDetails.QuickConnectInfo.QuickConnectThemeSuffix);
            _logger.JalviviaDebug("TenantConcluder quick connect suffix check returning '{Result}'. IsQuickConnect='{IsQuickConnect}', QuickConnectThemeSuffix='{QuickConnectThemeSuffix}'.", new object[] { isGoCallAndHasDialSuffix, uriDetails.QuickConnectInfo.IsQuickConnect, uriDetails.QuickConnectInfo.QuickConnectThemeSuffix! });
            return isGoCallAndHasDialSuffix;
        }

        _logger.JalviviaDebug("TenantConcluder quick connect suffix check returning 'false' because QuickConnectInfo was null.");
        return false;
    }
}
