/*
 * Runs a heartbeat end to end over a live RabbitMQ broker. A publisher sends a call state, the
 * background service passes on what the receiver gets to the notifier, and the test polls the
 * notifier until the call shows as active with that state.
 */
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.ConnectWebSites.Services;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.ConnectWebSites;

// 025 follows the calls' heartbeats on the RabbitMQ on this machine (env RABBITMQ_*).
public class CallStateTests
{
    private static async Task<RabbitClient> Connect()
    {
        // An unset or empty variable falls back to the local default, so the test can run against
        // a broker on this machine with no setup.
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
        // Gives the broker up to 20 seconds to accept the connection before the test goes on.
        await client.TryInitializeConnectionUntilTimout(credentials, timeoutSeconds: 20);
        return client;
    }

    [Fact]
    public async Task A_published_heartbeat_makes_the_call_active_with_its_state()
    {
        using var client = await Connect();
        var notifier = new CallStateNotifier(new MemoryCache(new MemoryCacheOptions()));
        using var receiver = new CallHeartbeatReceiver(client, NullLogger<CallHeartbeatReceiver>.Instance);
        var service = new HeartbeatReceiverBackgroundService(client, notifier, receiver, NullLogger<HeartbeatReceiverBackgroundService>.Instance);
        // A fresh id for each run stops heartbeats left on the broker by earlier runs from
        // matching.
        var id = Guid.NewGuid().ToString();
        // The service is started before anything is published, so it is listening when the
        // heartbeat is sent. The first assert also shows that the id is unknown beforehand.
        await service.StartAsync(CancellationToken.None);
        Assert.False(notifier.IsCallActive(id));

        using var publisher = new CallHeartbeatPublisher(client, NullLogger<CallHeartbeatPublisher>.Instance);
        await publisher.Send(new CallMonitorDataClass { GatewayCallActivityID = id, State = "InCall" });

        // The notifier tells its subscribers first and then caches the heartbeat.
        var until = DateTime.UtcNow.AddSeconds(10);
        // Delivery is asynchronous, so the loop checks every 50 ms and gives up after 10 seconds.
        // The asserts after it report a timeout.
        while (!notifier.IsCallActive(id) && DateTime.UtcNow < until)
        {
            await Task.Delay(50);
        }
        await service.StopAsync(CancellationToken.None);
        Assert.True(notifier.IsCallActive(id), "no heartbeat within 10 s");
        Assert.Equal("InCall", notifier.GetLatestHeartbeat(id)!.State);
    }
}
