/*
 * Polls the data fetcher every five seconds for Mailbox MailMessage records and turns each meeting
 * message into a ForwardedMeeting row linked to a scheduled meeting. Each message is looked up
 * through ForwardedMeetingRepository, merged by CreateOrUpdateForwardedMeeting, and tagged with a
 * scheduled meeting id from synergyjoin.legacydbstructure when one matches, then saved. Rows still
 * without an id are handed to GraphMailboxMessageMeetingIdTagger for retry. The same timer
 * callback deletes forwarded meetings older than one day, at most once an hour. The tagger is
 * started in the constructor and stopped in Dispose, while the timer exists only after Run.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using System.Threading;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Core.Library;
using DorviLia.lorravoadapter.DataPipes;
using DorviLia.lorravoadapter.Helpers;
using DorviLia.lorravoadapter.Models;

using static DorviLia.lorravoadapter.Models.LorraVoReadyData;
using DorviLia.Appliance.Core.Library.Deployer.Configbot;

using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.lorravoadapter.DataAdapters;

public class GraphMailboxMessageDataAdapter : IDisposable
{
    private readonly ILogger<GraphMailboxMessageDataAdapter> _logger;
    List<ProviderKind> _providerKindsOfInterest = new List<ProviderKind> { ProviderKind.Mailbox };
    List<EventKind> _eventKindsOfInterest = new List<EventKind> { EventKind.MailMessage };
    TimeSpan _repeatInterval = TimeSpan.FromSeconds(5);

    private Timer _timerWorker;
    private GraphMailboxMessageMeetingIdTagger _graphMailboxMessageMeetingIdTagger;

    private readonly IDataFetching _dataFetching;
    private IDbConnectionFactory _dbConnectionFactory;
    private ForwardedMeetingRepository _forwardedMeetingRepository;
    const string _adapterName = "GraphMailboxMessage";
    public bool IsTerminated = false;
    private string _softwareVersion;

    /// <summary>
    /// Cleared at the start of a pass and set again at its end or in the catch. Ticks that see it
    /// false skip the fetch.
    /// </summary>
    private bool _fetchingLoopIsFinished;

    /// <summary>
    /// MinValue makes the first tick run the cleanup.
    /// </summary>
    private DateTime _lastDelete = DateTime.MinValue;
    /// <summary>
    /// Age handed to the repository when deleting old forwarded meetings.
    /// </summary>
    readonly TimeSpan _deleteOldDataThreshold = TimeSpan.FromDays(1);

    public GraphMailboxMessageDataAdapter(
        IDbConnectionFactory dbConnectionFactory,
        IDataFetching dataFetching,
        ILogger<GraphMailboxMessageDataAdapter> logger)
    {
        _dataFetching = dataFetching;
        _dbConnectionFactory = dbConnectionFactory;
        _softwareVersion = VersionFile.CurrentPatchVersion.FullVersionString;
        _forwardedMeetingRepository = new ForwardedMeetingRepository(_dbConnectionFactory);
        _logger = logger;

        _graphMailboxMessageMeetingIdTagger = new GraphMailboxMessageMeetingIdTagger(_dbConnectionFactory, _forwardedMeetingRepository, logger);
        // The tagger starts here, before Run is called, and shares this adapter's repository and
        // connection factory.
        _graphMailboxMessageMeetingIdTagger.Start();

        // The handler is registered with Dapper's static SqlMapper, so it applies to every Dapper
        // call in the process, not only to this adapter's calls.
        SqlMapper.AddTypeHandler(new DapperStringListTypeHandler());
    }

    private void FetchData()
    {
        _fetchingLoopIsFinished = true;
        _timerWorker = new Timer(async state =>
        {
            if (_fetchingLoopIsFinished)
            {
                await StartDataFetchingLoop();
            }
            // Runs after the fetch on any tick once an hour has passed since the last cleanup,
            // even when the fetch was skipped. The timestamp is updated before deleting, so a
            // failed cleanup waits another hour before it is tried again.
            if (_lastDelete.Add(TimeSpan.FromHours(1)) < DateTime.UtcNow)
            {
                _lastDelete = DateTime.UtcNow;
                DeleteOldForwardedMeetings();
            }
        },
        null,
        TimeSpan.Zero,
        _repeatInterval);
    }

    public void Dispose()
    {
        if (_timerWorker != null)
        {
            _timerWorker.Dispose();
        }
        if (_graphMailboxMessageMeetingIdTagger != null)
        {
            _graphMailboxMessageMeetingIdTagger.Stop();
        }
    }

    public void Run()
    {
        FetchData();
    }

    private async Task StartDataFetchingLoop()
    {
        try
        {
            _fetchingLoopIsFinished = false;
            // Uses the interface's default record cap.
            List<LorraVoReadyData>? data = await _dataFetching.Fetch(_adapterName, _softwareVersion, _providerKindsOfInterest, _eventKindsOfInterest);
            if (data != null && data.Count > 0)
            {
                _logger.JalviviaInformation($"Fetching data from Events collector (LorraVo), found {data.Count} messages.");
            }

            foreach (LorraVoReadyData d in data)
            {
                if (d.readydataDeserialized != null)
                {
                    // The provider kind arrives as a string and is compared with the enum name.
                    if (ProviderKind.Mailbox.ToString().Equals(d.providerkind))
                    {
                        ProcessData(d);
                    }
                    else
                    {
                        _logger.JalviviaWarning("Unexpected data provider " + d.providerkind);
                    }
                }
            }
            _fetchingLoopIsFinished = true;
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"{ex}");
            _fetchingLoopIsFinished = true;
        }
    }

    private void ProcessData(LorraVoReadyData data)
    {
        try
        {
            // A record that is not a GraphMessageExtended throws here and is logged below. The
            // rest of the batch continues.
            GraphMessageExtended gme = (GraphMessageExtended)data.readydataDeserialized;

            ForwardedMeeting existingForwardedMeeting = _forwardedMeetingRepository.GetForwardedMeeting(gme);
            // Null means the message type is not a request, an acceptance or a decline, so nothing
            // is tagged or saved.
            ForwardedMeeting forwardedMeeting = this.CreateOrUpdateForwardedMeeting(gme, existingForwardedMeeting);
            if (forwardedMeeting == null)
            {
                return;
            }
            this.TagWithScheduledMeetingId(forwardedMeeting);
            // The repository returns the row id. It is copied back so that the object handed to
            // the tagger carries it.
            forwardedMeeting.Id = _forwardedMeetingRepository.SaveForwardedMeeting(forwardedMeeting);

            // Meetings that have not matched a scheduled meeting yet are given to the tagger for
            // later attempts.
            if (forwardedMeeting.ScheduledMeetingId == null)
            {
                _graphMailboxMessageMeetingIdTagger.EnqueueForRetry(forwardedMeeting);
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Error when processing message");
        }
    }

    private void TagWithScheduledMeetingId(ForwardedMeeting forwardedMeeting)
    {
        // Skips the lookup for meetings that already carry an id, such as an existing row updated
        // by a later message.
        if (string.IsNullOrEmpty(forwardedMeeting.ScheduledMeetingId))
        {
            using (IDbConnection conn = _dbConnectionFactory.GetDbConnection())
            {
                // Matches exact start and end times plus the cleanGlobalObjectId inside the stored
                // meeting JSON, and returns that row's Id as text.
                string sql = """
                    SELECT content->>'Id' FROM synergyjoin.legacydbstructure WHERE location = '' AND starttime = @starttime AND endtime = @endtime and content->'meeting'->>'cleanGlobalObjectId' = @cleanGlobalObjectId
                    """;
                string? scheduledMeetingId = conn.QueryFirstOrDefault<string?>(sql,
                    new { starttime = forwardedMeeting.StartTime, endtime = forwardedMeeting.EndTime, cleanGlobalObjectId = forwardedMeeting.CleanGlobalObjectId });

                // When nothing matches, the meeting stays untagged.
                if (scheduledMeetingId != null)
                {
                    forwardedMeeting.ScheduledMeetingId = scheduledMeetingId;
                }
            }
        }
    }

    private ForwardedMeeting? CreateOrUpdateForwardedMeeting(GraphMessageExtended gme, ForwardedMeeting existingForwardedMeeting)
    {
        ForwardedMeeting forwardedMeeting;
        if (existingForwardedMeeting != null)
        {
            forwardedMeeting = existingForwardedMeeting;
        }
        else
        {
            // The global object id and the room address are set only on creation. Later messages
            // for the same meeting never change them.
            forwardedMeeting = new ForwardedMeeting
            {
                CleanGlobalObjectId = gme.CleanGlobalObjectId,
                RoomAddress = gme.RoomAddress,
            };
        }

        // Every message overwrites the subject and times, so the most recently processed message
        // wins.
        forwardedMeeting.Subject = gme.Subject;
        forwardedMeeting.StartTime = gme.StartTime;
        forwardedMeeting.EndTime = gme.EndTime;
        if (gme.MeetingMessageType == "meetingRequest")
        {
            forwardedMeeting.OrganizerAddress = gme.FromAddress;
            // A request counts as forwarded when its sender is neither the From address nor the
            // room. Example: From a, Sender b and Room r marks it forwarded and records b through
            // AddIfNotContains. From a with Sender a leaves it unforwarded.
            if (gme.FromAddress != gme.SenderAddress && gme.SenderAddress != gme.RoomAddress)
            {
                forwardedMeeting.WasForwarded = true;
                forwardedMeeting.ForwardedByAddresses.AddIfNotContains(gme.SenderAddress);
            }
        }
        else if (gme.MeetingMessageType == "meetingAccepted")
        {
            forwardedMeeting.Response = "accepted";
            // The first To address fills the organizer only when no earlier request has set one.
            // With no To addresses, the organizer stays null.
            if (string.IsNullOrEmpty(forwardedMeeting.OrganizerAddress))
                forwardedMeeting.OrganizerAddress = gme.ToAddresses.FirstOrDefault();
        }
        else if (gme.MeetingMessageType == "meetingDeclined")
        {
            forwardedMeeting.Response = "declined";
            if (string.IsNullOrEmpty(forwardedMeeting.OrganizerAddress))
                forwardedMeeting.OrganizerAddress = gme.ToAddresses.FirstOrDefault();
        }
        else
        {
            // Other message types are ignored without changing an existing row.
            return null;
        }

        return forwardedMeeting;
    }

    private void DeleteOldForwardedMeetings()
    {
        try
        {
            int deletedRows = _forwardedMeetingRepository.DeleteOldForwardedMeetings(_deleteOldDataThreshold);
            if (deletedRows > 0)
            {
                _logger.JalviviaDebug("Deleted " + deletedRows + " old forwardedmeetings");
            }
        }
        catch (Exception e)
        {
            // Failures are logged as warnings and swallowed so that the timer callback carries on.
            _logger.JalviviaWarning(e, "Error when deleting old forwarded meetings");
        }
    }
}
