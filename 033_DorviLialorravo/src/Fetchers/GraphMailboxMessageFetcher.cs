/*
 * Polls the deleted and sent folders of each configured video room mailbox through Microsoft
 * Graph, with 15 seconds between passes, and stores meeting messages as raw rows. Start builds the
 * Graph client and launches PollingWorker without awaiting it. Stop cancels the shared token that
 * ends the loop. Each pass fetches rooms in batches of 50 and passes the per-mailbox, per-folder
 * timestamp kept by the state manager. Messages are converted to GraphMessage, filtered, saved
 * through RawDAL and marked complete, and the timestamp advances after each message, skipped ones
 * included.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Core.Integrations;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database;
using DorviLia.lorravo.GraphAPI;
using DorviLia.lorravo.Helpers;
using DorviLia.lorravo.Models;
using System.Globalization;
using System.Net;
using static DorviLia.lorravo.GraphAPI.MicrosoftGraphApi;

namespace DorviLia.lorravo.Fetchers;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class GraphMailboxMessageFetcher : IFetcher, IDisposable
{
    private readonly ILogger<GraphMailboxMessageFetcher> _logger;
    private CancellationTokenSource? cts;
    private readonly Config _config;
    private readonly RawDAL rawDal;
    private readonly MailboxFetchingStateManager stateManager;
    /// <summary>
    /// This is the pause between passes. The wait is cancellable, so Stop does not have to sit it
    /// out.
    /// </summary>
    private readonly TimeSpan pollingInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// These extended property ids are matched case-insensitively against the message's
    /// single-value extended properties, to read the object id and the recurring flag.
    /// </summary>
    private const string _cleanGlobalObjectIdPropertyId = "Binary {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x23";
    private const string _isRecurringPropertyId = "Boolean {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x5";

    private MicrosoftGraphApi? _microsoftGraphApi;

    public bool IsRunning { get; set; }

    public GraphMailboxMessageFetcher(RawDAL rawDal, ConfigManagement.IConfig<Config> config, MailboxFetchingStateManager stateManager, ILogger<GraphMailboxMessageFetcher> logger)
    {
        _config = (Config)config;
        this.rawDal = rawDal;
        this.stateManager = stateManager;
        _logger = logger;
    }
    private void InitialiseGraph()
    {
        WebProxy proxy = Helpers.Helpers.CreateWebProxyForCalendarAPIs(_config);
        MicrosoftGraphApiClient graphClientCreator = new MicrosoftGraphApiClient(
            _config.TeamsConfig.ClientId,
            _config.TeamsConfig.TenantId,
            _config.TeamsConfig.ClientSecret,
            proxy,
            _config.TeamsConfig.ApiUrl,
            _config.TeamsConfig.AuthUrl);

        _microsoftGraphApi = new MicrosoftGraphApi(graphClientCreator.Client, _logger);
    }

    /// <summary>
    /// If Graph setup fails, the worker is not started and IsRunning stays false. Otherwise the
    /// loop runs in the background, and its exceptions never reach the caller.
    /// </summary>
    public Task Start()
    {
        _logger.JalviviaInformation("start");
        cts = new CancellationTokenSource();

        try
        {
            InitialiseGraph();
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning("Can't initialize graph. " + ex.Message);
            IsRunning = false;
            return Task.CompletedTask;
        }

        _ = Task.Run(() => PollingWorker()); // "Fire and forget" start

        IsRunning = true;
        return Task.CompletedTask;
    }
    public Task Stop()
    {
        _logger.JalviviaInformation("stop");
        // Cancelling ends the wait in PollingWorker at once and is also seen by any Graph fetch in
        // progress, since the fetches use the same token.
        cts.Cancel();

        IsRunning = false;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Runs until cancelled. A failed pass is logged, and the next pass still follows after the
    /// delay. Task.Delay throws when the token is cancelled, and the bare catch turns that into a
    /// break.
    /// </summary>
    public async Task PollingWorker()
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                await FetchNewSentAndDeletedEmails();
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Exception while fetching messages");
            }

            try
            {
                await Task.Delay(pollingInterval, cts.Token);
            }
            catch
            {
                break;
            }
        }
    }

    private async Task FetchNewSentAndDeletedEmails()
    {
        List<string> allRoomAddresses = _config.VideoRooms.Select(r => r.Address).ToList();
        int batchSize = 50;

        // Walks the rooms in slices of batchSize. For example, 120 rooms give i = 0, 50 and 100,
        // with batches of 50, 50 and 20.
        for (int i = 0; i < allRoomAddresses.Count; i += batchSize)
        {
            var batch = allRoomAddresses.Skip(i).Take(batchSize).ToList();

            // Deleted and sent items keep separate timestamps, so each folder is requested from
            // its own last position.
            var deletedItemsParameters = batch.Select(x => new EmailFetchParameters
            {
                EmailAddress = x,
                LastRetrievedTimestamp = stateManager.GetLastRetrievedDeletedItemTimestamp(x),
            }).ToList();
            var sentItemsParameters = batch.Select(x => new EmailFetchParameters
            {
                EmailAddress = x,
                LastRetrievedTimestamp = stateManager.GetLastRetrievedSentItemTimestamp(x),
            }).ToList();

            List<MicrosoftGraphApi.MessagesInMailbox> newDeletedMessages = await _microsoftGraphApi.BatchFetchNewDeletedEmails(deletedItemsParameters, cts.Token);
            List<MicrosoftGraphApi.MessagesInMailbox> newSentMessages = await _microsoftGraphApi.BatchFetchNewSentEmails(sentItemsParameters, cts.Token);

            await SaveData("deleted", newDeletedMessages);
            await SaveData("sent", newSentMessages);
        }
    }

    private async Task SaveData(string eventSubType, List<MessagesInMailbox> messages)
    {
        foreach (var messagesInMailbox in messages)
        {
            await SaveRawData(eventSubType, messagesInMailbox.EmailAddress, messagesInMailbox.Messages);
        }
    }

    /// <summary>
    /// Returns null unless the message carries a meetingMessageType of meetingRequest,
    /// meetingAccepted or meetingDeclined. The start and end times are read from the additional
    /// data, not from typed properties.
    /// </summary>
    private GraphMessage? ToGraphMessage(string roomAddress, Microsoft.Graph.Models.Message message)
    {
        var meetingMessageTypes = new[] { "meetingRequest", "meetingAccepted", "meetingDeclined" };
        if (!message.AdditionalData.TryGetValue("meetingMessageType", out var meetingMessageType)
            || !meetingMessageTypes.Any(x => x == meetingMessageType?.ToString()))
        {
            return null;
        }

        var graphMessage = new GraphMessage();
        graphMessage.Id = message.Id.ToString();
        graphMessage.CleanGlobalObjectId = message.SingleValueExtendedProperties?.FirstOrDefault(x => x.Id.Equals(_cleanGlobalObjectIdPropertyId, StringComparison.OrdinalIgnoreCase))?.Value;
        graphMessage.RoomAddress = roomAddress;
        graphMessage.MeetingMessageType = meetingMessageType.ToString();
        graphMessage.Subject = message.Subject;
        graphMessage.SenderAddress = message.Sender.EmailAddress.Address;
        graphMessage.FromAddress = message.From.EmailAddress.Address;
        graphMessage.ToAddresses = message.ToRecipients.Select(x => x.EmailAddress.Address).ToList();

        message.AdditionalData.TryGetValue("startDateTime", out var startDateTime);
        message.AdditionalData.TryGetValue("endDateTime", out var endDateTime);
        graphMessage.StartTime = GraphDateTimeToDateTime(startDateTime);
        graphMessage.EndTime = GraphDateTimeToDateTime(endDateTime);

        var isRecurringString = message.SingleValueExtendedProperties?.FirstOrDefault(x => string.Equals(x.Id, _isRecurringPropertyId, StringComparison.OrdinalIgnoreCase))?.Value;
        // When the property is missing or is not a boolean, IsRecurring keeps its default.
        if (bool.TryParse(isRecurringString, out var isRecurring))
        {
            graphMessage.IsRecurring = isRecurring;
        }

        return graphMessage;
    }

    /// <summary>
    /// Reads the dateTime string of a Graph date-time object and returns it as UTC. A value without
    /// an offset is taken as UTC; one with an offset is converted. Anything that is not a JObject,
    /// or that has no dateTime, yields default(DateTime). A malformed string throws, which ends the
    /// current pass.
    /// </summary>
    private DateTime GraphDateTimeToDateTime(object datetimejson)
    {
        JObject? dateTimeObject = datetimejson as JObject;
        if (dateTimeObject == null) return default;

        string datetimestring = dateTimeObject.Value<string>("dateTime");

        if (!string.IsNullOrEmpty(datetimestring))
        {
            return DateTime.Parse(datetimestring, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToUniversalTime();
        }

        return default;
    }

    private async Task SaveRawData(string eventsubtype, string userId, List<Microsoft.Graph.Models.Message> fetchedData)
    {
        foreach (var data in fetchedData)
        {
            var grahpMessage = ToGraphMessage(userId, data);
            // Non-meeting messages and meetings that have already ended are skipped, but the
            // timestamp still moves past them. A missing end time gives DateTime.MinValue, which
            // is always in the past, so such messages are skipped too.
            if (grahpMessage == null || grahpMessage.EndTime < DateTime.UtcNow)
            {
                stateManager.SetLastRetrievedTimestamp(eventsubtype, userId, data.LastModifiedDateTime.Value.UtcDateTime, data.Id);
                continue;
            }

            // nextstep 'none' is one of the conditions that the copy query in DBoperations
            // requires before it moves a row to ready.
            var rawData = new RawData
            {
                rawdata = JsonConvert.SerializeObject(grahpMessage),
                eventkind = RawData.EventKind.MailMessage,
                providerkind = RawData.ProviderKind.Mailbox,
                step = "fetch",
                nextstep = "none",
                eventsubtype = eventsubtype,
                providedid = data.Id,
                source = userId,
            };

            await rawDal.SaveRawData(rawData);
            await rawDal.ChangeDataCompleteStatusByprovidedid(RawData.ProviderKind.Mailbox, rawData.providedid);
            // The timestamp advances only after both database calls succeed, so it never moves
            // past a message whose save throws.
            stateManager.SetLastRetrievedTimestamp(eventsubtype, userId, data.LastModifiedDateTime.Value.UtcDateTime, data.Id);
        }
    }
}
