/*
 * Provisions gateways for meetings queued in ProvisioningQueue by sending them in batches to the
 * provisioning API client. ExecuteAsync first waits until API credentials exist and then runs the
 * batching loop until the service is stopped. The loop blocks for one item, briefly waits for more
 * to accumulate, and takes up to ProvisioningBatchSize items for a single CreateGatewaysBatch
 * call. Failed items are retried inline with exponential backoff for up to an hour, while 400
 * responses are dropped. Outcomes are reported through a single error key in JoinByIdMetrics,
 * which is shared by the credential check and the batching loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JoinById;

public class GatewayProvisioningService : BackgroundService
{
    private readonly ILogger<GatewayProvisioningService> _logger;
    private readonly JoinByIdMetrics _joinByIdMetrics;
    private readonly JoinByIdConfig _config;
    private readonly ProvisioningQueue _provisioningQueue;
    private readonly IConnectApiClientWrapperJoinById _papiClient;
    private readonly ICredentialsManager _credentialsManager;
    /// <summary>
    /// The constructor replaces this default with config.ProvisioningBatchSize, and that value caps
    /// the number of meetings in one batch request, counting the first blocking dequeue.
    /// </summary>
    private readonly int _papiMaxBatchSize = 1000;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// This window is measured from the start of each HandleBatchErrors call; any items still
    /// failing after it passes are abandoned.
    /// </summary>
    private readonly TimeSpan _retryDuration = TimeSpan.FromHours(1);
    public int GatewaysProvisioned = 0;

    public GatewayProvisioningService(
        JoinByIdConfig config,
        ProvisioningQueue provisioningQueue,
        IConnectApiClientWrapperJoinById papiClient,
        ICredentialsManager credentialsManager,
        TimeProvider timeProvider,
        ILogger<GatewayProvisioningService> logger,
        JoinByIdMetrics joinByIdMetrics)
    {
        _config = config;
        _provisioningQueue = provisioningQueue;
        _papiClient = papiClient;
        _credentialsManager = credentialsManager;
        _timeProvider = timeProvider;
        _logger = logger;
        _joinByIdMetrics = joinByIdMetrics;
        _papiMaxBatchSize = config.ProvisioningBatchSize;
    }

    public override void Dispose()
    {
        base.Dispose();
        // The service disposes the injected queue, so that queue must not be used once this
        // service is disposed.
        _provisioningQueue.Dispose();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // BackgroundService runs ExecuteAsync synchronously until its first await, and
        // BlockingDequeue blocks the thread, so yielding here returns control to the host's
        // startup first.
        await Task.Yield();

        // The credential check must complete before provisioning starts, because the batching loop
        // assumes the API client can authenticate.
        await EnsureCredentials(stoppingToken);

        await ProvisionMeetingsFromQueueWithBatches(stoppingToken);
    }

    private async Task ProvisionMeetingsFromQueueWithBatches(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // This call blocks until at least one item is queued, so an idle service sends
                // nothing; cancellation surfaces as OperationCanceledException, which the catch
                // below swallows before the loop condition exits.
                var oneMeetingToProvision = _provisioningQueue.BlockingDequeue(cancellationToken);

                var meetingsToProvision = new List<MeetingToProvision>(1)
                {
                    oneMeetingToProvision
                };

                // Don't process anything until we have enough, or waited long enough
                if (_provisioningQueue.Count < _papiMaxBatchSize)
                {
                    // IgnoreExceptions means a cancelled delay does not throw, so the token has to
                    // be checked explicitly on the next line.
                    await Task.Delay(TimeSpan.FromMilliseconds(_config.ProvisioningBatchIntervalMs), _timeProvider, cancellationToken).IgnoreExceptions();
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // bail out of this entire while loop so the outer while also gets the hint
                        break;
                    }
                }

                // The first item is already in the list, so at most batch size minus one are
                // added. For example, with batch size 1,000 and 2,500 queued, the first dequeue
                // leaves 2,499, there is no wait, 999 more are taken, a batch of 1,000 is sent,
                // and 1,499 remain.
                var itemCount = Math.Min(_provisioningQueue.Count, _papiMaxBatchSize - 1);
                while (itemCount-- > 0)
                {
                    // get ready to make a batch request
                    var more = _provisioningQueue.BlockingDequeue(cancellationToken);
                    meetingsToProvision.Add(more);
                }

                var message = $"Sending batch with {meetingsToProvision.Count}";
                if (_provisioningQueue.Count > 0)
                {
                    message += $", {_provisioningQueue.Count} remaining in queue";
                }
                _logger.JalviviaInformation(message);


                List<SaveGatewayBulkResponseV3Item> responses = await _papiClient.CreateGatewaysBatch(meetingsToProvision, cancellationToken);

                var itemsWithError = responses.Where(x => !IsSuccessStatusCode(x.StatusCode));
                if (itemsWithError.Any())
                {
                    // Retries run inline, so the next batch waits until HandleBatchErrors either
                    // succeeds or gives up, which can take up to an hour.
                    await HandleBatchErrors(meetingsToProvision, responses, cancellationToken);
                }
                // This records every meeting ID in the batch once retry handling has returned.
                _joinByIdMetrics.TrackMeetingIdProvisioned(meetingsToProvision.Select(x => x.MeetingId));
                // This is the same error key that EnsureCredentials and the catch below set, so
                // one successful pass clears it.
                _joinByIdMetrics.ClearJoinByIdError("2FB7F3EC-E9F4-4F1D-BA7E-31D44C1CD840");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged and recorded, and the loop moves on to the next
                // dequeue; the items already taken for this batch are not put back in the queue.
                var message = "Failed to provision gateways. " + ex.Message;
                _logger.JalviviaError(ex, message);
                _joinByIdMetrics.UpdateJoinByIdError("2FB7F3EC-E9F4-4F1D-BA7E-31D44C1CD840", message);
            }
        }
    }

    private async Task HandleBatchErrors(List<MeetingToProvision> meetingsToProvision, List<SaveGatewayBulkResponseV3Item> responses, CancellationToken cancellationToken)
    {
        // Failed responses are mapped back to meetings by position (an IndexOf into responses,
        // then the same index into meetingsToProvision), so the two lists must line up one to one.
        if (meetingsToProvision.Count != responses.Count)
        {
            throw new ArgumentException();
        }

        // The retry window in _retryDuration is measured from this timestamp, taken before the
        // first delay.
        var start = _timeProvider.GetTimestamp();

        var requestsToRetry = responses.Where(x => !IsSuccessStatusCode(x.StatusCode)).ToList();

        if (!requestsToRetry.Any())
        {
            // somehow we got called to do retry handling even without an error in the batch...
            return;
        }

        _logger.JalviviaError($"Error for {requestsToRetry.Count} of the requests in the batch");

        // Log a second time if they were bad request
        var badRequests = requestsToRetry.Where(x => x.StatusCode == System.Net.HttpStatusCode.BadRequest).ToList();
        if (badRequests.Any())
        {
            _logger.JalviviaError($"Got bad request for {badRequests.Count} requests, will not retry");
        }

        // 400 responses are treated as permanent and excluded from retry; every other non-2xx
        // status is retried.
        IEnumerable<SaveGatewayBulkResponseV3Item> requestsToProcess = requestsToRetry.Except(badRequests);


        // The delay is applied first and then doubled while it is under ten minutes, giving waits
        // of 1, 2, 4 … 512 seconds, then 1,024 seconds repeated until the one-hour window runs
        // out.
        var retryDelay = TimeSpan.FromSeconds(1);


        // only retry as long as there are any left to retry
        while (requestsToProcess.Any())
        {
            if (_timeProvider.GetElapsedTime(start) >= _retryDuration || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await Task.Delay(retryDelay, _timeProvider, cancellationToken).IgnoreExceptions();
            if (cancellationToken.IsCancellationRequested)
            {
                // this will also provide a hint to outer retry loop
                return;
            }

            if (retryDelay < TimeSpan.FromMinutes(10))
            {
                retryDelay *= 2;
            }



            // The request list is rebuilt from the failed items' positions in the previous
            // responses; responses is then replaced, so the indices always refer to the latest
            // round.
            var newMeetings = new List<MeetingToProvision>();
            foreach (var retriedItem in requestsToProcess)
            {
                var oldIndex = responses.IndexOf(retriedItem);
                newMeetings.Add(meetingsToProvision[oldIndex]);
            }
            meetingsToProvision = newMeetings;

            responses = await _papiClient.CreateGatewaysBatch(meetingsToProvision, cancellationToken);

            requestsToRetry = responses.Where(x => !IsSuccessStatusCode(x.StatusCode)).ToList();

            badRequests = requestsToRetry.Where(x => x.StatusCode == System.Net.HttpStatusCode.BadRequest).ToList();
            if (badRequests.Any())
            {
                _logger.JalviviaError($"Got bad request for {badRequests.Count} requests, will not retry");
            }

            requestsToProcess = requestsToRetry.Except(badRequests);
        }

    }

    private bool IsSuccessStatusCode(System.Net.HttpStatusCode statusCode)
    {
        int code = (int)statusCode;
        // Only codes from 200 to 299 inclusive count as success.
        return code >= 200 && code <= 299;
    }

    private async Task EnsureCredentials(CancellationToken cancellationToken)
    {
        // Keeps the log entry to once per startup, while the metric error is refreshed on every
        // attempt.
        var hasLogged = false;
        // It possible that we don't have valid credentials for api at the start of this class
        // Unlike other services like Dynamic, there isn't much we can do here and BackgroundService class
        // exiting means the whole application instance will exit too

        // In release mode credentials could have been provisioned after this startup even went through
        while (!cancellationToken.IsCancellationRequested)
        {
            // Credentials are polled, so provisioning can start once credentials are added while
            // the process is running, without a restart.
            var credentials = _credentialsManager.GetAllPapiCredentials();
            if (credentials.Any())
            {
                _joinByIdMetrics.ClearJoinByIdError("2FB7F3EC-E9F4-4F1D-BA7E-31D44C1CD840");
                return;
            }
            _joinByIdMetrics.UpdateJoinByIdError("2FB7F3EC-E9F4-4F1D-BA7E-31D44C1CD840", "Could not find CONNECT api credentials in the DorviLia license");

            if (!hasLogged)
            {
                // avoid spamming
                _logger.JalviviaError("Could not find credentials for provisioning api");
                hasLogged = true;
            }
            // The loop rechecks every 30 seconds; on cancellation the delay ends quietly and the
            // loop condition exits.
            await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).IgnoreExceptions();
        }

    }
}
