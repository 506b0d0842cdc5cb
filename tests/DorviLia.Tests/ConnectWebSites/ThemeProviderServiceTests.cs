/*
 * Starts the theme provider service against a live RabbitMQ broker and sends it requests through
 * the RPC client. The replies are checked in two cases: splash-screen hashes read from a disk
 * cache folder, and an unknown request type.
 */
using DorviLia.Appliance.Core.Library.Caching;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models.Theming;
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;
using DorviLia.ConnectWebSites.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.ConnectWebSites;

// 025's theme provider answers RPC requests on the RabbitMQ on this machine (env RABBITMQ_*).
public class ThemeProviderServiceTests
{
    private static async Task<RabbitClient> Connect()
    {
        // Same fallbacks as in the other broker tests: an unset or empty variable uses the local
        // default.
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
        await client.TryInitializeConnectionUntilTimout(credentials, timeoutSeconds: 20);
        return client;
    }

    /// <summary>
    /// Each call opens its own connection, points the splash-screen disk cache at the given folder
    /// and starts the service. It then sends one ThemeRequest and waits for the reply, whose
    /// content the caller types as T. The connection is disposed when the method returns.
    /// </summary>
    private static async Task<Message<T>> Ask<T>(string requestType, string cachePath)
    {
        using var client = await Connect();
        var cache = new SplashScreenDiskCache(new SplashScreenDiskCacheOptions { CachePath = cachePath }, NullLogger<SplashScreenDiskCache>.Instance);
        var service = new ThemeProviderService(client, null!, cache, NullLoggerFactory.Instance);
        await service.StartAsync(CancellationToken.None);

        // On a direct exchange, a message reaches only the queues bound with its routing key, so
        // these values have to match the service's binding.
        var rpc = new RabbitRpcClient(client, new PublisherInfo { ExchangeName = "theme_provider", ExchangeType = "direct", RoutingKey = "theme_queue_binding_key" }, NullLoggerFactory.Instance);
        return await rpc.RequestAsync<ThemeRequest, T>(new Message<ThemeRequest>
        {
            ContentType = "ThemeRequest",
            Content = new ThemeRequest { RequestType = requestType }
        });
    }

    [Fact]
    public async Task Splash_screen_hashes_request_is_answered_with_the_cached_tenants()
    {
        // The whole cache is one file named tenant-a.jpg, holding the bytes 1, 2, 3.
        var cachePath = Directory.CreateTempSubdirectory().FullName;
        await File.WriteAllBytesAsync(Path.Combine(cachePath, "tenant-a.jpg"), [1, 2, 3]);

        var reply = await Ask<List<ConnectSplashScreenHash>>("get_splashscreen_hashes", cachePath);

        Assert.Equal("SplashScreenHashes", reply.ContentType);
        var hash = Assert.Single(reply.Content);
        // The tenant id is the file name without its extension.
        Assert.Equal("tenant-a", hash.TenantId);
        // Convert.ToHexString yields uppercase hex, so the reply must carry the SHA-384 of the
        // file bytes in that form.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA384.HashData(new byte[] { 1, 2, 3 })), hash.SplashScreenHash);
    }

    [Fact]
    public async Task Unknown_request_type_is_answered_with_a_failure()
    {
        var reply = await Ask<ThemeResponse>("no_such_request", Directory.CreateTempSubdirectory().FullName);

        // An unknown request type still gets a reply, with Success set to false.
        Assert.False(reply.Content.Success);
    }
}
