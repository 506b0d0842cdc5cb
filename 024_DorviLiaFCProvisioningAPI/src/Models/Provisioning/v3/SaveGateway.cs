/*
 * Maps the v3 single and bulk save requests onto the stored GatewayCall, and seeds a bulk reply
 * item from its request item. Both ToGatewayCall methods take the tenant from their argument, not
 * from the request. Both also mark the call active, whatever the request holds.
 */
using DorviLia.FC.Library.Models;
using Gateway = DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;

namespace DorviLia.FC.ProvisioningAPI.Models.Provisioning.v3;

/// <summary>
/// The v3 save request of 028's Connect API models, with the mapping to the stored gateway call.
/// </summary>
public class SaveGatewayInputV3 : Gateway.SaveGatewayRequestV3
{
    /// <summary>
    /// The stored call's tenant is only the tenantId argument, and the gateway id of the request
    /// becomes the call's Id.
    /// </summary>
    public GatewayCall ToGatewayCall(string tenantId)
    {
        return new GatewayCall
        {
            Id = GatewayId,
            TenantId = tenantId,
            MeetingUrl = MeetingUrl,
            MeetingId = MeetingId,
            MeetingPassword = MeetingPassword,
            PlannedStartAt_utc = PlannedStartAtUtc,
            PlannedEndAt_utc = PlannedEndAtUtc,
            MeetingTypeIdentifier = MeetingTypeIdentifier,
            GatewayCallIsActive = true,
            IsExternalOrganizer = IsExternalOrganizer,
            LiveCaptionsEnabled = LiveCaptionsEnabled
        };
    }
}

public class SaveGatewayBulkInputItemV3 : Gateway.SaveGatewayBulkRequestItemV3
{
    /// <summary>
    /// Copies the same fields as the single-save mapping above, so a field added to one should be
    /// added to the other as well.
    /// </summary>
    public GatewayCall ToGatewayCall(string tenantId)
    {
        return new GatewayCall
        {
            Id = GatewayId,
            TenantId = tenantId,
            MeetingUrl = MeetingUrl,
            MeetingId = MeetingId,
            MeetingPassword = MeetingPassword,
            PlannedStartAt_utc = PlannedStartAtUtc,
            PlannedEndAt_utc = PlannedEndAtUtc,
            MeetingTypeIdentifier = MeetingTypeIdentifier,
            GatewayCallIsActive = true,
            IsExternalOrganizer = IsExternalOrganizer,
            LiveCaptionsEnabled = LiveCaptionsEnabled
        };
    }
}

public class SaveGatewayOutputV3 : Gateway.SaveGatewayResponseV3
{
}

/// <summary>
/// One bulk reply item, paired with its input by BulkItemId.
/// </summary>
public class SaveGatewayBulkOutputV3Item : Gateway.SaveGatewayBulkResponseV3Item
{
    /// <summary>
    /// Copies only BulkItemId and GatewayId from the input. Every other reply field keeps its
    /// default until the caller sets it.
    /// </summary>
    public SaveGatewayBulkOutputV3Item(SaveGatewayBulkInputItemV3 input)
    {
        BulkItemId = input.BulkItemId;
        GatewayId = input.GatewayId;
    }
}
