/*
 * Retries linking forwarded meetings to a scheduled meeting id after a delay. Callers put meetings
 * in an in-memory queue keyed by clean global object id and room address. A background loop
 * started by Start wakes about every 10 seconds and picks entries queued more than a minute ago.
 * It looks each one up in synergyjoin.legacydbstructure and, on a match, saves the found id
 * through the repository. Each entry is tried once and then dropped, and Stop cancels the loop's
 * token.
 */
namespace DorviLia.lorravoadapter.Helpers;

using System.Collections.Concurrent;

using Dapper;

using Microsoft.Extensions.Logging;

using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Core.Library.Log.ModernLog;

public class GraphMailboxMessageMeetingIdTagger
{
    private readonly ILogger _logger;

    /// <summary>
    /// Created by Start, so Stop must come after Start.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;
    private readonly IDbConnectionFactory dbConnectionFactory;
    private readonly ForwardedMeetingRepository forwardedMeetingRepository;
    /// <summary>
    /// Keyed by GetKey, so the same meeting in the same room is queued at most once.
    /// </summary>
    private ConcurrentDictionary<string, TimestampedForwardedMeeting> retryQueue = new();
    private readonly TimeSpan timeToWaitInQueue = TimeSpan.FromMinutes(1);

    public GraphMailboxMessageMeetingIdTagger(IDbConnectionFactory dbConnectionFactory, ForwardedMeetingRepository forwardedMeetingRepository, ILogger logger)
    {
        this.dbConnectionFactory = dbConnectionFactory;
        this.forwardedMeetingRepository = forwardedMeetingRepository;
        _logger = logger;
    }

    public void Start()
    {
        this.cancellationTokenSource = new CancellationTokenSource();
        // Run goes to the thread pool and is not awaited, so Start returns at once.
        Task.Run(async () =>
        {
            await Run();
        });
    }

    public void Stop()
    {
        this.cancellationTokenSource.Cancel();
    }

    private string GetKey(ForwardedMeeting forwardedMeeting)
    {
        return forwardedMeeting.CleanGlobalObjectId + "_" + forwardedMeeting.RoomAddress;
    }

    /// <summary>
    /// A key that is already queued is left as it is and keeps its first queued time.
    /// </summary>
    public void EnqueueForRetry(ForwardedMeeting forwardedMeeting)
    {
        if (!this.retryQueue.ContainsKey(GetKey(forwardedMeeting)))
        {
            this.retryQueue[GetKey(forwardedMeeting)] = new TimestampedForwardedMeeting { Queued = DateTime.UtcNow, ForwardedMeeting = forwardedMeeting };
        }
    }


    private async Task Run()
    {
        while (!this.cancellationTokenSource.IsCancellationRequested)
        {
            try
            {
                // Works on a copy taken now; meetings enqueued during this pass wait for the next
                // one.
                var retryQueueCopy = retryQueue.Values.ToList();
                foreach (var timestampedForwardedMeeting in retryQueueCopy)
                {
                    // Example: an entry queued at t=0 is due once 60 s have passed, and the first
                    // pass after that handles it, roughly 60 to 70 s after queueing.
                    if (timestampedForwardedMeeting.Queued.Add(this.timeToWaitInQueue) < DateTime.UtcNow)
                    {
                        bool success = TagWithScheduledMeetingId(timestampedForwardedMeeting.ForwardedMeeting);
                        TimestampedForwardedMeeting r;
                        // The entry is removed whether or not tagging succeeded, so it gets no
                        // second attempt.
                        this.retryQueue.TryRemove(GetKey(timestampedForwardedMeeting.ForwardedMeeting), out r);
                    }
                }
                try
                {
                    // Cancellation during the wait throws here and is swallowed; the while
                    // condition then ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(10), this.cancellationTokenSource.Token);
                }
                catch
                {
                    // we don't mind a task cancellation , just means that we are asked to stop running
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e.Message);
            }
        }
    }

    /// <summary>
    /// Looks for a row with the meeting's exact start and end time and a matching
    /// cleanGlobalObjectId inside its JSON content, then takes the Id from that content. Returns
    /// true only after saving a match; no match, or any exception (logged as a warning), gives
    /// false.
    /// </summary>
    private bool TagWithScheduledMeetingId(ForwardedMeeting forwardedMeeting)
    {
        try
        {
            const string singleMatchQuery = @"SELECT content->>'Id' FROM synergyjoin.legacydbstructure WHERE location = '' AND starttime = @starttime AND endtime = @endtime and content->'meeting'->>'cleanGlobalObjectId' = @cleanGlobalObjectId";

            using (var connection = dbConnectionFactory.GetDbConnection())
            {
                var scheduledMeetingId = connection.QueryFirstOrDefault<string>(singleMatchQuery,
                    new { starttime = forwardedMeeting.StartTime, endtime = forwardedMeeting.EndTime, cleanGlobalObjectId = forwardedMeeting.CleanGlobalObjectId });
                if (scheduledMeetingId != null)
                {
                    this.forwardedMeetingRepository.SaveScheduledMeetingId(forwardedMeeting, scheduledMeetingId);
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning("Failed to tag with meeting id. " + e.Message);
        }

        return false;
    }
    /// <summary>
    /// Pairs a queued meeting with the UTC time it was enqueued, which the one-minute wait is
    /// measured from.
    /// </summary>
    private class TimestampedForwardedMeeting
    {
        public DateTime Queued { get; set; }
        public ForwardedMeeting ForwardedMeeting { get; set; }
    }
}
