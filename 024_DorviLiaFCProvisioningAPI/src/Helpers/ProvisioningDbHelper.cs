/*
 * Prepares gateway call records and saves them through the connect repository. Before each save,
 * the cloud properties file is read and must hold a SIP domain. Each call is then filled in: a
 * meeting URL is created if missing, the common dial URI may be rebuilt, the call is marked
 * active, and a call without an Id gets a random endpoint SIP URI built with the tenant's compact
 * id. Callers saving a new call must supply that compact id, except through the single-call Save
 * overload that looks it up itself.
 */
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Appliance.Core.Library.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.ProvisioningAPI.Helpers;
public interface IProvisioningDbHelper
{
    Task<bool> TryDelete(string tenantId, string gatewayCallId);
    Task<GatewayCall> Save(GatewayCall gatewayCall);
    Task<string> GetServiceProviderCompactTenantId(string tenantId);

    Task<GatewayCall> Save(GatewayCall gatewayCall, string compactTenantId);
    Task<List<GatewayCall>> Save(List<GatewayCall> gatewayCalls, string compactTenantId);
}


public class ProvisioningDbHelper : IProvisioningDbHelper
{
    public ProvisioningDbHelper(ISynergyConnectRepository connectRepo, ConnectUriHelper connectUriHelper, ILogger<ProvisioningDbHelper> logger)
    {
        _connectRepo = connectRepo;
        _connectUriHelper = connectUriHelper;
        _logger = logger;
    }

    public async Task<string> GetServiceProviderCompactTenantId(string tenantId)
    {
        var result = await _connectRepo.GetServiceProviderCompactTenantId(tenantId);
        return result;
    }

    public async Task<bool> TryDelete(string tenantId, string gatewayCallId)
    {
        var result = await _connectRepo.SetGatewayInactiveIfOnTenant(tenantId, gatewayCallId);
        return result;
    }

    /// <summary>
    /// Looks up the compact tenant id only when the call has no Id, since only new calls get an
    /// endpoint URI; for existing calls null is passed on.
    /// </summary>
    public async Task<GatewayCall> Save(GatewayCall gatewayCall)
    {
        string compactTenantId = null;

        if (string.IsNullOrWhiteSpace(gatewayCall?.Id))
        {
            compactTenantId = await GetServiceProviderCompactTenantId(gatewayCall.TenantId);
        }

        var result = await Save(gatewayCall, compactTenantId);

        return result;
    }

    public async Task<GatewayCall> Save(GatewayCall gatewayCall, string compactTenantId)
    {
        var cloudInfo = GetCloudInfo();

        await PopulateGatewayFields(gatewayCall, compactTenantId, cloudInfo);

        try
        {
            var result = await _connectRepo.SaveGatewayCall(gatewayCall);

            return result;
        }
        catch (Exception e)
        {
            // Logs the tenant and endpoint URI, then rethrows the original exception unchanged.
            _logger.JalviviaError($"Failed to save gateway call for tenant '{gatewayCall.TenantId}' with EndpointDialUri '{gatewayCall.EndpointDialUri}'. {e.Message}");
            throw;
        }
    }

    /// <summary>
    /// Fills every call using the same compact tenant id and one read of the cloud file, then saves
    /// the whole list in a single repository call.
    /// </summary>
    public async Task<List<GatewayCall>> Save(List<GatewayCall> gatewayCalls, string compactTenantId)
    {
        var cloudInfo = GetCloudInfo();

        foreach (var gatewayCall in gatewayCalls)
        {
            await PopulateGatewayFields(gatewayCall, compactTenantId, cloudInfo);
        }

        try
        {
            var result = await _connectRepo.SaveGatewaycalls(gatewayCalls);

            return result;
        }
        catch (Exception e)
        {
            _logger.JalviviaError($"Failed to save gateway calls for tenant '{gatewayCalls.First().TenantId}'. {e.Message}");
            throw;
        }
    }

    private CloudpropertiesFilehandler GetCloudInfo()
    {
        var cloudInfo = CloudpropertiesFilehandler.GetReadonlyfilehandler_andReadfileNow();

        // Throws before anything is populated or saved, so no record is written without a SIP
        // domain.
        if (string.IsNullOrEmpty(cloudInfo.SIP_DOMAIN))
        {
            _logger.JalviviaError("Missing SipDomain in cloud environments file");

            throw new System.ApplicationException("Internal server error");
        }

        return cloudInfo;
    }

    private async Task PopulateGatewayFields(GatewayCall gatewayCall, string compactTenantId, CloudpropertiesFilehandler cloudInfo)
    {
        var meetingUrl = gatewayCall.MeetingUrl;
        gatewayCall.MeetingUrl = MeetingUrlCreator.CreateUrlBasedOnMeetingTypeOnlyIfUrlIsMissing(gatewayCall.MeetingTypeIdentifier, gatewayCall.MeetingId, gatewayCall.MeetingPassword, gatewayCall.MeetingUrl);

        // True when the creator kept the existing URL; then the common dial URI is rebuilt from
        // meeting id, type and SIP domain, otherwise it is left as it was.
        var meetingUrlUnchanged = gatewayCall.MeetingUrl == meetingUrl;

        if (meetingUrlUnchanged)
        {
            gatewayCall.CommonDialUri = RandomUriHelper.CreateCommonDialUri(gatewayCall.MeetingId, gatewayCall.MeetingTypeIdentifier, cloudInfo.SIP_DOMAIN, _logger);
        }

        // Every save marks the call active, including updates of existing calls.
        gatewayCall.GatewayCallIsActive = true;

        var createNewEndpointUri = string.IsNullOrWhiteSpace(gatewayCall.Id);

        if (createNewEndpointUri)
        {
            gatewayCall.EndpointDialUri = await GenerateUniqueEndpointSipUri(cloudInfo.SIP_DOMAIN, compactTenantId, gatewayCall.MeetingTypeIdentifier);
        }
    }

    /// <summary>
    /// Builds the URI synchronously and wraps it in a completed task; the result is prefix, 8
    /// random SIP characters, '.', compact tenant id, '@', domain.
    /// </summary>
    private Task<string> GenerateUniqueEndpointSipUri(string domain, string compactTenantId, string meetingTypeIdentifier)
    {
        var prefix = _connectUriHelper.GetDomainPrefix(meetingTypeIdentifier);
        var uri = RandomUriHelper.GenerateUniqueUri(prefix, domain, compactTenantId, _logger);
        return Task.FromResult(uri);
    }

    private readonly ISynergyConnectRepository _connectRepo;
    private readonly ConnectUriHelper _connectUriHelper;
    private readonly ILogger<ProvisioningDbHelper> _logger;
}
