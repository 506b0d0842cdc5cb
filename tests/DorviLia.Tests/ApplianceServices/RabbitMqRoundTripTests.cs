/*
 * Round trips through a live RabbitMQ broker with the library's publishers and receivers. Each
 * test connects, starts listening before it publishes, and waits up to ten seconds for a message
 * carrying its own GUID. Messages left over from other runs on the shared exchanges are filtered
 * out by that GUID. The tests cover meeting detail parsing and validation, and telemetry routing
 * on a topic exchange.
 */
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallTelemetry;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client.Events;

namespace DorviLia.Tests.ApplianceServices;

// Publishers and receivers of 028 against the RabbitMQ on this machine (env RABBITMQ_*).
public class RabbitMqRoundTripTests
{
    /// <summary>
    /// Each setting falls back to a local default when its variable is unset or empty. Hosts are
    /// comma separated, and the vhost is always the root vhost.
    /// </summary>
    private static async Task<RabbitClient> Connect()
    {
        string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
        var credentials = new RabbitMqCredentials
        {
            RabbitMqHosts = Env("RABBITMQ_HOSTS", "127.0.0.1").Split(',').ToList(),
            RabbitMqUser = Env("RABBITMQ_USER", "dorvilia"),
            RabbitMqPassword = Env("RABBITMQ_PASSWORD", "dorvilia"),
            RabbitMqPort = int.Parse(Env("RABBITMQ_PORT", "5672")),
            RabbitMqVhost = "/",
            RabbitMqTls = bool.Parse(Env("RABBITMQ_TLS", "false"))
        };
        var client = new RabbitClient(NullLogger<RabbitClient>.Instance);
        // Keeps trying to connect for up to 20 seconds.
        await client.TryInitializeConnectionUntilTimout(credentials, timeoutSeconds: 20);
        return client;
    }

    /// <summary>
    /// Fails the test if nothing arrives within 10 seconds; otherwise it returns the result of the
    /// task that has already completed.
    /// </summary>
    private static async Task<T> Within<T>(TaskCompletionSource<T> received)
    {
        var finished = await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        Assert.True(finished == received.Task, "nothing was received within 10 s");
        return await received.Task;
    }

    [Fact]
    public async Task Meeting_detail_published_is_received_parsed_and_validated()
    {
        using var client = await Connect();
        using var receiver = new CallMeetingDetailsReceiver(client, NullLogger<CallMeetingDetailsReceiver>.Instance);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // consumer callback.
        var received = new TaskCompletionSource<CallMeetingDetail?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var id = Guid.NewGuid().ToString();
        // The listener is set up before publishing, because a message published before the
        // receiver's queue is bound is not delivered to that queue.
        await receiver.ListenForConnectMessage((_, args) =>
        {
            var detail = receiver.GetParsedAndValidated(args);
            // GetParsedAndValidated can return null, so the null-conditional compare skips
            // rejected messages.
            if (detail?.GatewayCallActivityId == id)
            {
                received.TrySetResult(detail);
            }
            return Task.CompletedTask;
        });

        using var publisher = new CallMeetingDetailPublisher(client, NullLogger<CallMeetingDetailPublisher>.Instance);
        await publisher.Send(new CallMeetingDetail { GatewayCallActivityId = id, MeetingId = "123 456 789", MeetingUrl = "https://meet.example/j/1" });

        var got = await Within(received);
        Assert.Equal("123 456 789", got!.MeetingId);
        Assert.Equal("https://meet.example/j/1", got.MeetingUrl);
    }

    [Fact]
    public async Task Meeting_detail_receiver_rejects_other_content_types_and_details_without_activity_id()
    {
        using var client = await Connect();
        using var receiver = new CallMeetingDetailsReceiver(client, NullLogger<CallMeetingDetailsReceiver>.Instance);
        var results = new List<CallMeetingDetail?>();
        var three = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var marker = Guid.NewGuid().ToString();
        await receiver.ListenForConnectMessage((_, args) =>
        {
            // This matches on the raw body, because the messages under test parse to null and
            // cannot be told apart any other way.
            var body = System.Text.Encoding.UTF8.GetString(args.Body.ToArray());
            if (body.Contains(marker))
            {
                // The lock protects the list from being added to by overlapping consumer
                // callbacks.
                lock (results)
                {
                    results.Add(receiver.GetParsedAndValidated(args));
                    if (results.Count == 3) three.TrySetResult(true);
                }
            }
            return Task.CompletedTask;
        });

        // All three messages carry the marker, and each should fail a different check: this one
        // has a content type other than CallMeetingDetails, the next passes 2 as the last argument
        // where this one passes 1, and the third has a whitespace-only activity id.
        using var otherType = new ConnectMessagePublisherBase(client, NullLogger.Instance, "SomethingElse", "call_meeting_details", "fanout", 1);
        await otherType.SendGeneric(new CallMeetingDetail { GatewayCallActivityId = "a", MeetingId = marker });
        using var newerVersion = new ConnectMessagePublisherBase(client, NullLogger.Instance, "CallMeetingDetails", "call_meeting_details", "fanout", 2);
        await newerVersion.SendGeneric(new CallMeetingDetail { GatewayCallActivityId = "b", MeetingId = marker });
        using var publisher = new CallMeetingDetailPublisher(client, NullLogger<CallMeetingDetailPublisher>.Instance);
        await publisher.Send(new CallMeetingDetail { GatewayCallActivityId = " ", MeetingId = marker });

        // Waiting for all three makes sure every message has been handled before the null check.
        await Within(three);
        Assert.All(results, Assert.Null);
    }

    [Fact]
    public async Task Telemetry_is_routed_by_lower_case_source_and_kind_on_the_topic_exchange()
    {
        using var client = await Connect();
        // The receiver binds with key gateway.stats on the call_telemetry topic exchange, so it
        // gets only messages routed with that key.
        using var receiver = new ConnectMessageReceiverBase(client, NullLogger.Instance, new ReceiverInfo
        {
            ExchangeName = "call_telemetry",
            ExchangeType = "topic",
            QueueBindingKey = "gateway.stats"
        });
        var received = new TaskCompletionSource<Message<CallTelemetry>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var activity = Guid.NewGuid().ToString();
        await receiver.ListenForConnectMessage((_, args) =>
        {
            var message = client.ParseReceivedMessage<CallTelemetry>(args);
            if (message?.Content?.GatewayCallActivityId == activity)
            {
                received.TrySetResult(message);
            }
            return Task.CompletedTask;
        });

        using var publisher = new RabbitCallTelemetryPublisher(client, NullLogger<RabbitCallTelemetryPublisher>.Instance);
        // For this message to arrive, " Gateway " and "Stats" must be trimmed and lower-cased into
        // the routing key gateway.stats.
        await publisher.Send(new CallTelemetry { Source = " Gateway ", Kind = "Stats", GatewayCallActivityId = activity, DurationMs = 42 });

        var got = await Within(received);
        Assert.Equal("CallTelemetry", got!.ContentType);
        Assert.Equal(42, got.Content.DurationMs);
        // An empty Source cannot form a routing key and is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => publisher.Send(new CallTelemetry { Source = "", Kind = "Stats" }));
    }
}
