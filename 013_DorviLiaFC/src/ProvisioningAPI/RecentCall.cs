/*
 * Copies a call activity and adds an expiry clock. The clock starts at construction and restarts
 * whenever the meeting type identifier changes. The call counts as expired once the elapsed time
 * exceeds one of two timeouts, chosen by that type.
 */
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.ProvisioningAPI;

public class RecentCall : GatewaycallactivityWithTenantid
{
    private readonly TimeSpan _timeBeforeRemovingCallConnectNormal;
    private readonly TimeSpan _timeBeforeRemovingConnectGo;

    /// <summary>
    /// Uses UTC so that elapsed time does not depend on the time zone.
    /// </summary>
    private DateTime _startedTime = DateTime.UtcNow;

    public override string? MeetingTypeIdentifier
    {
        get => base.MeetingTypeIdentifier;
        set
        {
            if (base.MeetingTypeIdentifier != value)
            {
                base.MeetingTypeIdentifier = value;
                // The clock restarts only on a real change, so setting the same value again keeps
                // the original start time.
                _startedTime = DateTime.UtcNow;
            }
        }
    }

    public bool IsExpired
    {
        get
        {
            // Only the exact value "ConnectGo" selects the second timeout. Every other value,
            // including null, uses the normal one.
            var timeToRemove = base.MeetingTypeIdentifier == "ConnectGo"
                ? _timeBeforeRemovingConnectGo : _timeBeforeRemovingCallConnectNormal;
            // With a 5-minute timeout and a clock started at 12:00, the call is expired from just
            // after 12:05. At exactly 5 minutes it is not yet expired.
            return ((DateTime.UtcNow - _startedTime) > timeToRemove);
        }
    }

    public RecentCall(GatewaycallactivityWithTenantid call,
        TimeSpan timeBeforeRemovingCallNormal,
        TimeSpan timeBeforeRemovedingCallGo)
    {
        _timeBeforeRemovingCallConnectNormal = timeBeforeRemovingCallNormal;
        _timeBeforeRemovingConnectGo = timeBeforeRemovedingCallGo;

        ActualDialedUri = call.ActualDialedUri;
        Caller = call.Caller;
        CallerForSearch = call.CallerForSearch;
        ActualDialedUriForSearch = call.ActualDialedUriForSearch;
        CommonDialUri = call.CommonDialUri;
        EndpointDisplayName = call.EndpointDisplayName;

        EndpointDialUri = call.EndpointDialUri;
        GatewaycallActivityId = call.GatewaycallActivityId;
        GatewaycallId = call.GatewaycallId;
        InitiatedAt = call.InitiatedAt;
        IsDualScreen = call.IsDualScreen;
        Mediahostname = call.Mediahostname;
        MeetingId = call.MeetingId;
        // This goes through the overriding setter, so a copied type that differs from the current
        // one resets the clock to now.
        MeetingTypeIdentifier = call.MeetingTypeIdentifier;
        MeetingUrl = call.MeetingUrl;
        SessionId = call.SessionId;
        TenantId = call.TenantId;
        UsedCommonDialUri = call.UsedCommonDialUri;
        TenantsHavingSameCommonUri = call.TenantsHavingSameCommonUri;
    }
}
