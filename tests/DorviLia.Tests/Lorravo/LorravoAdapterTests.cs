/*
 * Each test puts rows into synergyevents.ready with LorravoDatabase.AddReady, runs one adapter
 * over them and polls the target table until the expected value appears. All adapters share one
 * lazily migrated database through LorravoDatabase.Bootstrap. The test data carries GUIDs, so rows
 * from earlier runs or other tests cannot satisfy a query.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.lorravoadapter.DataAdapters;
using DorviLia.lorravoadapter.DataPipes;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace DorviLia.Tests.Lorravo;

/// <summary>
/// 032 reads synergyevents.ready through its cursor and writes what each kind of event says.
/// </summary>
public class LorravoAdapterTests
{
    /// <summary>
    /// Each adapter gets a new DataFetching on the one shared bootstrap.
    /// </summary>
    private static DataFetching Fetching() => new(LorravoDatabase.Bootstrap, NullLogger<DataFetching>.Instance);

    private static EndpointStatusRepository Status => new(LorravoDatabase.Connections);

    /// <summary>
    /// Runs an EndpointEventsDataAdapter until the given check passes, polling every 250 ms for up
    /// to 15 seconds. A failed assertion inside the wait counts as not yet done. The check runs
    /// once more afterward, so a timeout shows up as the real assertion failure.
    /// </summary>
    private static void RunEndpointEvents(Action<EndpointStatusRepository> until)
    {
        using var adapter = new EndpointEventsDataAdapter(Fetching(), Status, NullLogger<EndpointEventsDataAdapter>.Instance);
        adapter.Run();
        LorravoDatabase.WaitFor(() => { try { until(Status); return true; } catch { return false; } }, ok => ok);
        until(Status);
    }

    /// <summary>
    /// Builds JSON in the shape of a Live callconnected event: the endpoint id, the event time, and
    /// the call's id, callback URI and direction.
    /// </summary>
    private static string CallConnected(string videoSystemId, int callId, DateTime eventDate) => JsonConvert.SerializeObject(new
    {
        VideoSystemId = videoSystemId,
        EventDate = eventDate,
        Data = new { CallId = callId, CallbackNumber = "sip:meeting@example.com", Direction = "Outgoing" }
    });

    [Fact]
    public void Endpoint_sensor_data_ends_in_the_sensordata_table()
    {
        var sensorId = "people-" + Guid.NewGuid().ToString("N");
        // The row carries provider kind, event kind and subtype as a ready row does. The payload
        // is one PeopleCount reading of 3 under a GUID sensor id.
        LorravoDatabase.AddReady("CiscoEndpoint", "EndpointSensorData", "peoplecount", JsonConvert.SerializeObject(new
        {
            sensorId, sensorTime = DateTime.UtcNow, sensorType = "PeopleCount", value = "3", valueKind = "Int", calendarId = "room@example.com", scheduledmeetingid = (string?)null
        }));

        // This sensor event goes through JoinDataAdapter, not the endpoint events adapter.
        using var adapter = new JoinDataAdapter(LorravoDatabase.Connections, Fetching(), NullLogger<JoinDataAdapter>.Instance);
        adapter.Run();

        using var conn = LorravoDatabase.Connections.GetDbConnection();
        var value = LorravoDatabase.WaitFor(() => conn.QueryFirstOrDefault<string>(
            "SELECT value FROM synergyjoin.sensordata WHERE sensorid = @sensorId", new { sensorId }), v => v != null);
        Assert.Equal("3", value);
    }

    [Fact]
    public void A_connected_call_is_the_current_call_until_its_record_comes()
    {
        var videoSystemId = Guid.NewGuid().ToString();
        LorravoDatabase.AddReady("CiscoEndpoint", "Live", "callconnected", CallConnected(videoSystemId, 7, DateTime.UtcNow));
        // Call 7 connects now, so it becomes the current call along with its URI and direction.
        RunEndpointEvents(s => Assert.Equal("7", s.GetStatusValue(videoSystemId, EndpointStatusKeys.CurrentCallId)));
        Assert.Equal("sip:meeting@example.com", Status.GetStatusValue(videoSystemId, EndpointStatusKeys.CurrentCallUri));
        Assert.Equal("Outgoing", Status.GetStatusValue(videoSystemId, EndpointStatusKeys.CurrentCallDirection));

        // A record of an earlier call leaves the current one; the record of this call clears it.
        LorravoDatabase.AddReady("CiscoEndpoint", "EndpointCDR", null!, JsonConvert.SerializeObject(new { VideoSystemId = videoSystemId, StartTime = DateTime.UtcNow.AddMinutes(-1), Data = new { CallId = 6, Duration = 30 } }));
        LorravoDatabase.AddReady("CiscoEndpoint", "EndpointCDR", null!, JsonConvert.SerializeObject(new { VideoSystemId = videoSystemId, StartTime = DateTime.UtcNow.AddMinutes(-1), Data = new { CallId = 7, Duration = 60 } }));
        // The wait ends once the current call id is cleared after both records are read, and the
        // URI must be cleared with it.
        RunEndpointEvents(s => Assert.Null(s.GetStatusValue(videoSystemId, EndpointStatusKeys.CurrentCallId)));
        Assert.Null(Status.GetStatusValue(videoSystemId, EndpointStatusKeys.CurrentCallUri));
    }

    [Fact]
    public void Live_events_older_than_ten_minutes_are_ignored_and_mute_is_kept()
    {
        var videoSystemId = Guid.NewGuid().ToString();
        // This event is eleven minutes old, past the ten-minute limit, so the connection never
        // becomes the current call.
        LorravoDatabase.AddReady("CiscoEndpoint", "Live", "callconnected", CallConnected(videoSystemId, 9, DateTime.UtcNow.AddMinutes(-11)));
        LorravoDatabase.AddReady("CiscoEndpoint", "Live", "microphonemute", JsonConvert.SerializeObject(new
        {
            VideoSystemId = videoSystemId, EventDate = DateTime.UtcNow, Data = new { MicrophonesMuted = "On" }
        }));
        // Mute is stored under the plain key MicrophonesMute, with the value as sent.
        RunEndpointEvents(s => Assert.Equal("On", s.GetStatusValue(videoSystemId, "MicrophonesMute")));
        // This is checked only after the later mute event has shown up, and the stale call has
        // still left no current call id.
        Assert.Null(Status.GetStatusValue(videoSystemId, EndpointStatusKeys.CurrentCallId));
    }

    [Fact]
    public void A_forwarded_meeting_request_and_its_acceptance_end_in_one_forwarded_meeting()
    {
        var objectId = Guid.NewGuid().ToString("N");
        // Two days ahead at 09:00 UTC, so the meeting lies in the future.
        var start = DateTime.UtcNow.Date.AddDays(2).AddHours(9);
        // Both messages share the object id, room, subject and times. Only the type, the sender
        // fields and the recipients differ.
        object Message(string type, string from, string sender, string[] to) => new
        {
            CleanGlobalObjectId = objectId, RoomAddress = "room1@example.com", MeetingMessageType = type, Subject = "Planning",
            FromAddress = from, SenderAddress = sender, ToAddresses = to, StartTime = start, EndTime = start.AddHours(1)
        };
        // The request is from the organizer but was sent by an assistant, and that difference is
        // what the test expects to mark the meeting as forwarded.
        LorravoDatabase.AddReady("Mailbox", "MailMessage", "sentitems", JsonConvert.SerializeObject(Message("meetingRequest", "organizer@example.com", "assistant@example.com", new[] { "room1@example.com" })));
        // The room's acceptance, sent back to the organizer, supplies the response.
        LorravoDatabase.AddReady("Mailbox", "MailMessage", "sentitems", JsonConvert.SerializeObject(Message("meetingAccepted", "room1@example.com", "room1@example.com", new[] { "organizer@example.com" })));

        using var adapter = new GraphMailboxMessageDataAdapter(LorravoDatabase.Connections, Fetching(), NullLogger<GraphMailboxMessageDataAdapter>.Instance);
        adapter.Run();

        using var conn = LorravoDatabase.Connections.GetDbConnection();
        // A nullable tuple makes a missing row read as null. Polling goes on until the row exists
        // and has a response.
        var row = LorravoDatabase.WaitFor(() => conn.QueryFirstOrDefault<(string organizer, bool forwarded, string[] by, string response)?>(
            "SELECT organizeraddress, wasforwarded, forwardedbyaddresses, response FROM telvaro.forwardedmeeting WHERE cleanglobalobjectid = @objectId", new { objectId }),
            r => r?.response != null);
        Assert.NotNull(row);
        Assert.Equal("organizer@example.com", row.Value.organizer);
        Assert.True(row.Value.forwarded);
        // The assistant, the sender who was not the organizer, is listed as the one who forwarded
        // it.
        Assert.Equal(new[] { "assistant@example.com" }, row.Value.by);
        Assert.Equal("accepted", row.Value.response);
    }
}
