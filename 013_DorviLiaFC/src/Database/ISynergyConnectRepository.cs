/*
 * Declares the data-access contract for the Connect schema: gateway calls and their per-call
 * activities, service-provider tenants and their compact ids, heartbeats, CDR reads and pruning of
 * old rows. Most members are asynchronous and return the saved or updated row, a success flag or a
 * count. GetGatewaycall and FindProvisionedCallsFromDialedSipuri return their results directly.
 * TenantCompactIdCacheService calls GetAllActiveTenantCompactIds on each refresh and keeps what it
 * returns in memory.
 */
using DorviLia.FC.Library.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorviLia.FC.Database;

/// <summary>
/// The Connect repository (schema synergyconnect), as the programs use it.
/// </summary>
public interface ISynergyConnectRepository
{
   /// <summary>
   /// TenantCompactIdCacheService reads this in full on each refresh, and its lookups see only what
   /// the last call returned.
   /// </summary>
   Task<IEnumerable<ServiceProviderTenantCompactId>> GetAllActiveTenantCompactIds();

   // Gateway calls
   GatewayCall GetGatewaycall(string id);
   /// <summary>
   /// Returns a plain List rather than a Task, so callers get the rows without awaiting.
   /// </summary>
   List<GatewayCall> FindProvisionedCallsFromDialedSipuri(string dialed);
   Task<List<string>> GetAllOtherTenantsThatHavePreprovisionedMeetingsWithThisCommonuri(string tenantId, string commonUri);
   Task<GatewayCall> SaveGatewayCall(GatewayCall call);
   Task<List<GatewayCall>> SaveGatewaycalls(List<GatewayCall> calls);
   Task<bool> SetGatewayInactiveIfOnTenant(string tenantId, string gatewayId);

   // Service-provider tenants and compact ids
   Task<string> InsertServiceProviderAutoCompactTenantId(string tenantId, string compactTenantId);
   Task<bool> ServiceProviderTenantWithCompactIdExists(string compactTenantId);
   Task<string> GetServiceProviderCompactTenantId(string tenantId);
   Task<List<ServiceProviderTenantCompactId>> GetServiceProviderCompactTenantIds(string tenantId);
   Task<ServiceProviderTenantView> InsertServiceProviderTenant(string customerName, string contractId, bool active, string clientSecret);
   Task<string> ServiceProviderTenantWithContractIdExists(string contractId);
   Task<ServiceProviderTenantView> UpdateServiceProviderTenantByContractId(string customerName, string contractId, bool active, string clientSecret);
   Task<ServiceProviderTenantView> UpdateServiceProviderTenantByTenantId(string tenantId, string customerName, string contractId, bool active, string clientSecret);
   Task<ServiceProviderTenantBase> SetServiceProviderTenantActiveState(string tenantId, bool active);
   Task<bool> DeleteServiceProviderTenant(string tenantId);
   /// <summary>
   /// A paged read: limit caps the row count and offset skips rows, so a caller steps offset by
   /// limit to walk the window from fromDateUtc.
   /// </summary>
   Task<List<ServiceProviderTenantBase>> GetServiceProviderTenantsWithinTimeWindow(DateTime fromDateUtc, int limit, int offset);
   Task<ServiceProviderTenantView> GetServiceProviderTenantByTenantId(string tenantId);
   /// <summary>
   /// maxRows caps the result, and modifiedAtAfter is optional; when it is left null, no
   /// modification-time bound is passed.
   /// </summary>
   Task<List<DorviLia.Core.Models.GatewayCallActivityCdrModel>> GetCompletedGatewaycallActivitiesForCdr(string tenantId, int maxRows, DateTimeOffset? modifiedAtAfter = null);
   Task InsertHeartbeat(string tenantId);

   // Call activities
   Task<GatewayCallActivity> Save_gatewaycallActivity_withAutomergeAgainstExistingRow(GatewayCallActivity activity);
   Task CreateGatewaycallWithActivityWithFailedReason(string callingEndpointSipUri, string dialedSipUriWashed, string dialedSipUriRaw, string endpointDisplayname, string sessionId, string endReason, DateTimeOffset? initiated = null);
   Task<bool> UpdateGatewaycallactivityWithMediahostname(string gatewaycallactivityId, string mediahostname, DateTimeOffset? actualStartAt);
   /// <summary>
   /// onlyIfNotEndedYet defaults to false, so a caller has to opt in to that condition; the bool
   /// reports the outcome.
   /// </summary>
   Task<bool> UpdateGatewaycallactivityAsEnded(string gatewaycallactivityId, string endreason, bool onlyIfNotEndedYet = false);
   Task<GatewayCallActivity> Get_gatewaycallActivity_byId(string gatewaycallactivityId);
   Task<List<GatewayCallActivity>> GetActiveCallsessions();

   // Pruning
   Task<int> Prune_oldGatewaycalls(TimeSpan olderThan);
   /// <summary>
   /// Both prune methods take an age as a TimeSpan and return an int count; PurgeOldHeartbeats
   /// takes maxAge the same way but returns no count.
   /// </summary>
   Task<int> Prune_ongoingGatewaycallactivities(TimeSpan olderThan);
   Task PurgeOldHeartbeats(TimeSpan maxAge);
}
