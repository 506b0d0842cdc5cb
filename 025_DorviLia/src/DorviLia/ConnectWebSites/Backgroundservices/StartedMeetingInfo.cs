using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails;
using System.Text.Json;
using System.Threading.Channels;
using DorviLia.ConnectWebSites.Helpers;

namespace DorviLia.ConnectWebSites.Backgroundservices;

/// <summary>
/// Started calls cached
/// </summary>
public class StartedMeetingInfo
{
    /// <summary>
    /// The gateway call activity id
    /// </summary>
    public string? GatewaycallActivityId { get; set; }

    /// <summary>
    /// The last activity seen
    /// </summary>
    public DateTimeOffset? LastActivitySeen { get; set; }

    /// <summary>
    /// The call state
    /// </summary>
    public CallState CallState { get; set; }

    /// <summary>
    /// The type of the meeting (changed for connect)
    /// </summary>
    public string? MeetingTypeConnect { get; set; }

    /// <summary>
    /// The meeting url
    /// </summary>
    public string? MeetingUrl { get; set; }
}
