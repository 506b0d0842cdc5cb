/*
 * Maps between the v1 and v2 gateway models and the stored GatewayCall. Request types turn
 * themselves into a GatewayCall through ToGatewayCall. Response types fill themselves from one
 * through FromGatewayCall. v2 also carries meeting id, password and the external-organizer flag,
 * and keeps the two dial URIs apart. v1 merges the dial URIs into one SipUri list. The status
 * replies add no members of their own.
 */
using DorviLia.FC.Library.Models;
using Gateway = DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;

namespace DorviLia.FC.ProvisioningAPI.Models;

/// <summary>
/// The v1 request of 028's Connect API models, with the mapping to the stored gateway call.
/// </summary>
public class GatewayPayloadRequest_v1 : Gateway.GatewayPayloadRequest_v1
{
    /// <summary>
    /// Copies field by field into a new GatewayCall. v1 has no meeting id, password or
    /// external-organizer flag, so those are left unset on the result.
    /// </summary>
    public GatewayCall ToGatewayCall()
    {
        return new GatewayCall
        {
            Id = Id,
            TenantId = TenantId,
            MeetingUrl = MeetingURL,
            PlannedStartAt_utc = PlannedStartAt_utc,
            PlannedEndAt_utc = PlannedEndAt_utc,
            MeetingTypeIdentifier = MeetingTypeIdentifier,
            GatewayCallIsActive = GatewayCallIsActive
        };
    }
}

public class GatewayPayloadRequest_v2 : Gateway.GatewayPayloadRequest_v2
{
    /// <summary>
    /// Same copy as v1, plus meeting id, password and the external-organizer flag.
    /// </summary>
    public GatewayCall ToGatewayCall()
    {
        return new GatewayCall
        {
            Id = Id,
            TenantId = TenantId,
            MeetingUrl = MeetingURL,
            MeetingId = MeetingId,
            MeetingPassword = MeetingPassword,
            PlannedStartAt_utc = PlannedStartAt_utc,
            PlannedEndAt_utc = PlannedEndAt_utc,
            MeetingTypeIdentifier = MeetingTypeIdentifier,
            GatewayCallIsActive = GatewayCallIsActive,
            IsExternalOrganizer = IsExternalOrganizer
        };
    }
}

/// <summary>
/// v1 reply: the request fields plus the gateway's dial URIs as SipUri.
/// </summary>
public class GatewayPayloadResponse_v1 : Gateway.GatewayPayloadResponse_v1
{
    /// <summary>
    /// Overwrites this instance's fields and returns nothing, so a caller creates the response
    /// first and then fills it.
    /// </summary>
    public void FromGatewayCall(GatewayCall gatewayCall)
    {
        Id = gatewayCall.Id;
        TenantId = gatewayCall.TenantId;
        MeetingURL = gatewayCall.MeetingUrl;
        PlannedStartAt_utc = gatewayCall.PlannedStartAt_utc;
        PlannedEndAt_utc = gatewayCall.PlannedEndAt_utc;
        MeetingTypeIdentifier = gatewayCall.MeetingTypeIdentifier;
        GatewayCallIsActive = gatewayCall.GatewayCallIsActive;
        // Endpoint URI first, then common URI, and null or empty ones are skipped. For example,
        // endpoint 'a' with common null gives ['a'], and two empty URIs give an empty list, not
        // null.
        SipUri = new[] { gatewayCall.EndpointDialUri, gatewayCall.CommonDialUri }.Where(u => !string.IsNullOrEmpty(u)).ToList();
    }
}

public class GatewayPayloadResponse_v2 : Gateway.GatewayPayloadResponse_v2
{
    public void FromGatewayCall(GatewayCall gatewayCall)
    {
        Id = gatewayCall.Id;
        TenantId = gatewayCall.TenantId;
        MeetingURL = gatewayCall.MeetingUrl;
        MeetingId = gatewayCall.MeetingId;
        MeetingPassword = gatewayCall.MeetingPassword;
        PlannedStartAt_utc = gatewayCall.PlannedStartAt_utc;
        PlannedEndAt_utc = gatewayCall.PlannedEndAt_utc;
        MeetingTypeIdentifier = gatewayCall.MeetingTypeIdentifier;
        GatewayCallIsActive = gatewayCall.GatewayCallIsActive;
        IsExternalOrganizer = gatewayCall.IsExternalOrganizer;
        // v2 copies both dial URIs as they are, with no filtering, so a null or empty value
        // reaches the reply unchanged.
        EndpointDialUri = gatewayCall.EndpointDialUri;
        CommonDialUri = gatewayCall.CommonDialUri;
    }
}

/// <summary>
/// Status replies; the status is GatewayCallIsActive.
/// </summary>
public class GatewayPayloadResponseWithStatus_v1 : GatewayPayloadResponse_v1
{
}

public class GatewayPayloadResponseWithStatus_v2 : GatewayPayloadResponse_v2
{
}
