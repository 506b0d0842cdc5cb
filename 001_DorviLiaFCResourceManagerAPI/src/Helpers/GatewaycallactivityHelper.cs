/*
 * Records call attempts in the gateway call activity table through the repository. The three
 * CreateEmptyHolderRow methods build an open activity row for a provisioned call, a ConnectGo call
 * or a join-by-ID-and-password call. Each returns the row handed back by the repository's
 * automerge save rather than the object it built. The REJECT methods and
 * SetEndreasonUnknownException write records that already carry an end reason. All of them take
 * caller, dialed URI and display name from the washed fields of the request model, and the raw
 * dialed URI and SIP call ID from the proxy's original data.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.FC.Database;
using DorviLia.FC.Library.Database;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Models;
using DorviLia.FC.ResourceManagerAPI.Models;

namespace DorviLia.FC.ResourceManagerAPI.Helpers;
public class GatewaycallactivityHelper
{
    private readonly ISynergyConnectRepository _repository;

    public GatewaycallactivityHelper(ISynergyConnectRepository repository)
    {
        this._repository = repository;
    }


    public async Task<GatewayCallActivity> CreateEmptyHolderRowInGatewayActivityTableForPreprovisionedCall(string tenant, GatewayCall gatewayCall, GatewayRequestModelWithWashedFields model, DateTimeOffset timeInitiated, bool dualScreen = false)
    {           
        // Flags whether the raw, unwashed dialed To URI matches the gateway call's common dial
        // URI; the result is stored in UsedCommonDialUri.
        bool usedCommonDialUri = UriHelper.IsSameUriUserpart(model.OriginalDataFromProxy.SipUriTo, gatewayCall.CommonDialUri);

        var gatewayCallActivity = new GatewayCallActivity
        {
            TenantId = tenant,
            GatewayCallId = gatewayCall.Id,
            Caller = model.WashedSipUriFrom,
            DialedUri = model.WashedSipUriTo,

            DialedUriRaw = model.OriginalDataFromProxy.SipUriTo,
            EndpointDisplayName = model.WashedDisplayName,
            MeetingTypeIdentifier = gatewayCall.MeetingTypeIdentifier,
            MeetingId = gatewayCall.MeetingId,
            MeetingPassword = gatewayCall.MeetingPassword,
            MeetingURL = gatewayCall.MeetingUrl,
            InitiatedAt = timeInitiated,
            SessionId = model.OriginalDataFromProxy?.SipCallId,
            UsedCommonDialUri = usedCommonDialUri,
            DualScreen = dualScreen,          
        };

        // Returns the repository's row, not the gatewayCallActivity object built above.
        var row = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(gatewayCallActivity); 
        return row;
    }


    /// <summary>
    /// Writes a row that is already finished: ActualEndAt is the current UTC time, and EndReason is
    /// the enum member's name, so a member named X is stored as "X". Unlike the holder-row methods,
    /// it returns nothing and leaves DualScreen unset.
    /// </summary>
    public async Task REJECT_newRow(string tenant, GatewayCall gatewayCall, GatewayRequestModelWithWashedFields model, DateTimeOffset timeInitiated, GatewaycallEndreasonEnum reason)
    {
        bool usedCommonDialUri = UriHelper.IsSameUriUserpart(model.OriginalDataFromProxy.SipUriTo, gatewayCall.CommonDialUri);

        var gatewayCallActivity = new GatewayCallActivity
        {
            TenantId = tenant,
            ActualEndAt = DateTimeOffset.UtcNow,
            Caller = model.WashedSipUriFrom,
            DialedUri = model.WashedSipUriTo,
            DialedUriRaw = model.OriginalDataFromProxy.SipUriTo,
            EndReason = reason.ToString(),
            EndpointDisplayName = model.WashedDisplayName,
            GatewayCallId = gatewayCall.Id,
            InitiatedAt = timeInitiated,
            MeetingTypeIdentifier = gatewayCall.MeetingTypeIdentifier,
            MeetingId = gatewayCall.MeetingId,
            MeetingPassword = gatewayCall.MeetingPassword,
            MeetingURL = gatewayCall.MeetingUrl,
            SessionId = model.OriginalDataFromProxy.SipCallId,  
            UsedCommonDialUri = usedCommonDialUri,
        };

        await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(gatewayCallActivity);
    }


    /// <summary>
    /// Used when there is no provisioned gateway call. The gateway call ID and the meeting details
    /// stay null, and the row is marked by the "ConnectGo" type and the ConnectGo flag.
    /// </summary>
    public async Task<GatewayCallActivity> CreateEmptyHolderRowInGatewayActivityTableForConnectGo(string tenant, GatewayRequestModelWithWashedFields model, DateTimeOffset timeInitiated, bool dualScreen = false)
    {
        var gatewayCallActivity = new GatewayCallActivity
        {
            TenantId = tenant,
            GatewayCallId = null, // Virtual meeting has no actual gatewaycall
            Caller = model.WashedSipUriFrom,
            DialedUri = model.WashedSipUriTo,
            DialedUriRaw = model.OriginalDataFromProxy.SipUriTo,
            EndpointDisplayName = model.WashedDisplayName,
            MeetingTypeIdentifier = "ConnectGo",
            MeetingId = null, // let gateway keep backend-generated meetingId
            MeetingPassword = null,
            MeetingURL = null,
            InitiatedAt = timeInitiated,
            SessionId = model.OriginalDataFromProxy.SipCallId,
            UsedCommonDialUri = false, // Quick connect doesn't use common dial URI
            DualScreen = dualScreen,
            ConnectGo = true
        };

        var row = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(gatewayCallActivity);
        return row;
    }

    public async Task<GatewayCallActivity> CreateEmptyHolderRowInGatewayActivityTableForJoinByIdAndPassword(string tenant, JoinByIdAndPasswordInfo joinByIdAndPasswordInfo, GatewayRequestModelWithWashedFields model, DateTimeOffset timeInitiated, bool dualScreen = false)
    {
        // The meeting URL is derived from the type, ID and password so the stored row carries a
        // URL alongside the credentials it was made from.
        var meetingUrl = MeetingUrlCreator.CreateUrlBasedOnMeetingType(joinByIdAndPasswordInfo.MeetingType, joinByIdAndPasswordInfo.MeetingId, joinByIdAndPasswordInfo.MeetingPassword);
        var gatewayCallActivity = new GatewayCallActivity
        {
            TenantId = tenant,
            GatewayCallId = null, // Join-by-ID meetings have no actual GatewayCall
            Caller = model.WashedSipUriFrom,
            DialedUri = model.WashedSipUriTo,
            DialedUriRaw = model.OriginalDataFromProxy.SipUriTo,
            EndpointDisplayName = model.WashedDisplayName,
            MeetingTypeIdentifier = joinByIdAndPasswordInfo.MeetingType,
            MeetingId = joinByIdAndPasswordInfo.MeetingId,
            MeetingPassword = joinByIdAndPasswordInfo.MeetingPassword,
            MeetingURL = meetingUrl,  // meeting id and passwords makes up the meeting url, so add it too
            InitiatedAt = timeInitiated,
            SessionId = model.OriginalDataFromProxy.SipCallId,
            DualScreen = dualScreen,
            UsedCommonDialUri = false, // Join-by-ID meetings don't use common dial URI
            ConnectGo = false
        };

        var row = await _repository.Save_gatewaycallActivity_withAutomergeAgainstExistingRow(gatewayCallActivity);
        return row;
    }

    /// <summary>
    /// Unlike REJECT_newRow, there is no gateway call to attach to. The repository therefore
    /// creates the gateway call together with its activity, carrying the fixed end reason
    /// "REJECTED_PROVISIONED_CALL_NOT_FOUND".
    /// </summary>
    public async Task REJECT_provisionedCallNotFound(GatewayRequestModelWithWashedFields model, DateTimeOffset intiated)
    {
        // gatewaycall has just been encountered
        // Time to save the 1st gatewaycallactivity

        await _repository.CreateGatewaycallWithActivityWithFailedReason(
            callingEndpointSipUri: model.WashedSipUriFrom,
            dialedSipUriWashed: model.WashedSipUriTo,
            dialedSipUriRaw: model.OriginalDataFromProxy.SipUriTo,
           endpointDisplayname: model.WashedDisplayName,
           sessionId: model.OriginalDataFromProxy.SipCallId,
           endReason: "REJECTED_PROVISIONED_CALL_NOT_FOUND",
           initiated: intiated);
    }

    /// <summary>
    /// Records a generic failure for a call attempt. If thisCallAttempt already has an Id, that
    /// existing row is ended with "REJECTED_GENERIC_ERROR" and nothing new is written. If
    /// thisCallAttempt is null or has no Id, a new gateway call and activity with the same reason
    /// are created, as in REJECT_provisionedCallNotFound.
    /// </summary>
    public async Task SetEndreasonUnknownException(GatewayRequestModelWithWashedFields model, DateTimeOffset initiated, GatewayCallActivity? thisCallAttempt = null)
    {
        const string endReason = "REJECTED_GENERIC_ERROR";
        bool exists = thisCallAttempt?.Id != null;

        if (exists)
        {
            await _repository!.UpdateGatewaycallactivityAsEnded(thisCallAttempt?.Id, endReason, false);
            return;
        }

        await _repository!.CreateGatewaycallWithActivityWithFailedReason(
            callingEndpointSipUri: model.WashedSipUriFrom,
            dialedSipUriWashed: model.WashedSipUriTo,
            dialedSipUriRaw: model.OriginalDataFromProxy.SipUriTo,
            endpointDisplayname: model.WashedDisplayName,
            sessionId: model.OriginalDataFromProxy.SipCallId,
            endReason: endReason,
            initiated: initiated);
    }
}
