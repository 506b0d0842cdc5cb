/*
 * Reads the signed-in user's calendar through Microsoft Graph, converts it into the program's own
 * meeting records, and fetches a user's profile photo as PNG bytes. GetMeetingsAsync first asks
 * Graph for the calendar view between two times, dropping cancelled events, then converts the
 * result sorted by start time. Graph failures are passed to the consent handler and the caller
 * then gets an empty list; conversion and photo errors are logged and yield a partial list or
 * null.
 */
using Microsoft.Graph;
using Microsoft.Identity.Web;

namespace DorviLia.ConnectWebSites.Models;
using Microsoft.Graph.Models;
using System;
using DorviLia.Core.Library.Log.ModernLog;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Helpers.Images;

/// <summary>
/// Implementation of <see cref="IGraphCalendarMeetingsFetcher"/> in order to fetch meetings from Microsoft Graph.
/// </summary>
public class DorviliaGraphMeetingsFetcher : IGraphCalendarMeetingsFetcher
{
    private GraphServiceClient _graphClient;
    private MicrosoftIdentityConsentAndConditionalAccessHandler _consentHandler;
    private ILogger<DorviliaGraphMeetingsFetcher> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="DorviliaGraphMeetingsFetcher"/> class.
    /// </summary>
    /// <param name="graphClient">The graph client.</param>
    /// <param name="consentHandler">The consent handler.</param>
    /// <param name="logger">The logger.</param>
    public DorviliaGraphMeetingsFetcher(
        GraphServiceClient graphClient,
        MicrosoftIdentityConsentAndConditionalAccessHandler consentHandler,
        ILogger<DorviliaGraphMeetingsFetcher> logger)
    {
        _graphClient = graphClient;
        _consentHandler = consentHandler;
        _logger = logger;
    }

    /// <summary>
    /// Gets the meetings async.
    /// </summary>
    /// <param name="fromTime">From time.</param>
    /// <param name="toTime">To time.</param>
    /// <returns>A list of calendar meeting info objects.</returns>
    public async Task<List<DorviliaCalendarMeetingInfo>> GetMeetingsAsync(DateTimeOffset fromTime, DateTimeOffset toTime)
    {
        var graphMeetings = await GetGraphMeetings(fromTime, toTime);
        return ConvertEventsToMeetingInfos(graphMeetings);
    }

    private async Task<List<Event>> GetGraphMeetings(DateTimeOffset fromTime, DateTimeOffset toTime)
    {
        try
        {
            // The "s" format writes a sortable yyyy-MM-ddTHH:mm:ss string without an offset.
            // Events whose IsCancelled is null are excluded too, because only an explicit false
            // passes the comparison.
            return (await _graphClient.Me.CalendarView.GetAsync(requestConfiguration =>
            {
                requestConfiguration.QueryParameters.StartDateTime = fromTime.DateTime.ToString("s");
                requestConfiguration.QueryParameters.EndDateTime = toTime.ToString("s");
            }))?.Value?.Where(x => x.IsCancelled == false).ToList() ?? new List<Event>();

        }
        catch (Exception ex)
        {
            _consentHandler.HandleException(ex); // Handle ChallengeException (unless you're using Blazor)
        }

        // Reached only when the request threw and the consent handler returned without rethrowing.
        return new List<Event>();
    }

    private List<DorviliaCalendarMeetingInfo> ConvertEventsToMeetingInfos(List<Event> events)
    {
        var meetingInfos = new List<DorviliaCalendarMeetingInfo>();

        try
        {
            // Graph supplies the start as a date-time string, so this sort compares strings, not
            // parsed times.
            var eventsOrdered = events.OrderBy(m => m.Start?.DateTime).ToList();
            foreach (var meeting in eventsOrdered)
            {
                // Events without an attendee list are skipped, so they never reach the matching
                // step.
                if (meeting.Attendees != null)
                {
                    meetingInfos.Add(new DorviliaCalendarMeetingInfo
                    {
                        Subject = meeting.Subject,
                        Body = meeting.Body?.Content,
                        Start = meeting.Start.ToDateTimeOffset(),
                        End = meeting.End.ToDateTimeOffset(),
                        Location = meeting.Location?.DisplayName,
                        OrganizerName = meeting.Organizer?.EmailAddress?.Name,
                        OrganizerEmail = meeting.Organizer?.EmailAddress?.Address,
                        Participants = meeting.Attendees
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // The catch wraps the whole loop, so an exception on one event stops conversion and
            // only the meetings converted before it are returned.
            _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to convert {events?.Count} Microsoft Graph events to generic meeting type.");
        }

        return meetingInfos;
    }

    public async Task<byte[]?> GetImageFromGraph(string emailAddress)
    {
        try
        {
            var photo = await _graphClient.Users[emailAddress].Photo.Content.GetAsync();
            if (photo != null)
            {
                // The photo stream is decoded into a bitmap and re-encoded as PNG at quality 100,
                // so callers get PNG bytes whatever format Graph supplied; the bitmap is disposed
                // when the method returns.
                using var originalBitmap = photo.Decode();
                var resizedImage = originalBitmap.ToByteArray(SKEncodedImageFormat.Png, 100);
                return resizedImage;
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaDebug($"Failed to get profile picture for {emailAddress}, {e.InnerException}");
            return null;
        }
        return null;
    }
}
