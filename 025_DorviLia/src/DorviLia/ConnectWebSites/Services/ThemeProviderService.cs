/*
 * Runs as a hosted service that answers theme and splash screen requests over a RabbitMQ RPC
 * queue. The constructor builds an RPC server bound to theme_queue on a direct exchange named
 * theme_provider, and StartAsync registers ThemeRequestHandler with it. The handler accepts
 * messages with content type ThemeRequest and switches on RequestType. It delegates to a method
 * that queries either the theme repository or the splash screen disk cache. Most replies are a
 * ThemeResponse with content type ThemeResponse, while the splash screen requests return raw bytes
 * or a hash list instead.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library.Caching;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models.Theming;
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Services;

public class ThemeProviderService : IHostedService
{
    private readonly ILogger<ThemeProviderService> _logger;
    private readonly IRabbitRpcServer _rabbitRpcServer;
    readonly IThemeRepository _themeDbRepo;
    private readonly SplashScreenDiskCache _splashScreenDiskCache;

    public ThemeProviderService(
        IRabbitClient rabbitClient,
        IThemeRepository themeDbRepo,
        SplashScreenDiskCache splashScreenDiskCache,
        ILoggerFactory loggerFactory)
    {
        // The queue is durable and not auto-deleted, so it survives broker restarts and stays when
        // this consumer disconnects. Being non-exclusive, it can be consumed from other
        // connections as well.
        var receiverInfo = new ReceiverInfo
        {
            ExchangeName = "theme_provider",
            QueueName = "theme_queue",
            QueueBindingKey = "theme_queue_binding_key",
            ExchangeType = "direct",
            DurableQueue = true,
            ExclusiveQueue = false,
            AutoDeleteQueue = false
        };
        _rabbitRpcServer = new RabbitRpcServer(rabbitClient, receiverInfo, loggerFactory);
        _themeDbRepo = themeDbRepo;
        _splashScreenDiskCache = splashScreenDiskCache;
        _logger = loggerFactory.CreateLogger<ThemeProviderService>();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Requests are handled only after this registration. Before StartAsync runs, messages wait
        // in the queue.
        await _rabbitRpcServer.RegisterRequestHandler(ThemeRequestHandler);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping does no work and completes at once.
        return Task.CompletedTask;
    }

    private async Task<Message<object>> ThemeRequestHandler(Message<object> message)
    {
        // Messages with any other content type skip the switch and get the failure reply below.
        if (message.ContentType == "ThemeRequest")
        {
            // The untyped content is converted to ThemeRequest before dispatch.
            var themeRequest = RabbitmqMessageParsingHelper.GetMessageContentAsActualType<ThemeRequest>(message);

            switch (themeRequest.RequestType)
            {
                case "get_default":
                    return GetDefault();
                case "get_theme":
                    return await LoadTheme(themeRequest.ConnectThemeId);
                case "get_theme_with_images":
                    return await LoadThemeWithImages(themeRequest.ConnectThemeId);
                case "get_by_tenant_id":
                    return await LoadThemeByTenantId(themeRequest.TenantId);
                case "get_theme_with_images_by_tenant_id":
                    return await LoadThemeWithImagesByTenantId(themeRequest.TenantId);
                case "get_splashscreen_by_tenant_id":
                    return await FetchSplashScreenForTenant(themeRequest.TenantId);
                case "get_splashscreen_hashes":
                    return await FetchCachedSplashScreenHashes();
                case "save_theme":
                    return await SaveTheme(themeRequest.Theme);
                case "delete_theme":
                    return await DeleteTheme(themeRequest.ConnectThemeId);
                case "theme_exists":
                    return await Exists(themeRequest.ConnectThemeId, themeRequest.TenantId);
                case "get_theme_id":
                    return await GetThemeId(themeRequest.TenantId);
                // An unknown RequestType is logged and falls through to the same failure reply.
                // The reply's text carries the message content type rather than the request type.
                default:
                    _logger.JalviviaWarning($"Unknown theme request type: {themeRequest.RequestType}");
                    break;
            }
        }

        // This failure reply sets no ContentType, unlike the handled cases.
        return new Message<object>
        {
            Content = new ThemeResponse
            {
                Success = false,
                Message = $"Unknown theme request type: {message.ContentType}"
            }
        };
    }

    private async Task<Message<object>> GetThemeId(string tenantId)
    {
        var themeId = await _themeDbRepo.FetchThemeId(tenantId);
        // A null or empty id counts as not found. The reply still contains a theme object whose
        // ConnectThemeId is that value.
        var success = !string.IsNullOrEmpty(themeId);
        var themeResponse = new ThemeResponse
        {
            Success = success,
            Message = success ? "Found theme ID" : "Was not able to find theme ID, resorting to default",
            Theme = new QuickConnectThemeWithImages
            {
                ConnectThemeId = themeId
            }
        };

        return new Message<object>
        {
            Content = themeResponse,
            ContentType = "ThemeResponse"
        };
    }

    private async Task<Message<object>> Exists(string connectThemeId, string tenantId)
    {
        // Existence is decided by tenant alone: Success true means the tenant already has a theme
        // stored.
        var loadedTheme = await _themeDbRepo.FetchByTenantIdWithImages(tenantId);
        var success = loadedTheme != null;
        var themeResponse = new ThemeResponse
        {
            Success = success,
            Message = success ? "Theme already exists" : "Theme does not exist, can be used",
        };
        return new Message<object>
        {
            Content = themeResponse,
            ContentType = "ThemeResponse"
        };
    }

    private Message<object> GetDefault()
    {
        // Builds an empty theme object with Success true, without reading the repository.
        var themeResponse = new ThemeResponse
        {
            Theme = new QuickConnectThemeWithImages(),
            Success = true,
            Message = "Failed to load theme"
        };
        return new Message<object>
        {
            Content = themeResponse,
            ContentType = "ThemeResponse"
        };
    }

    private async Task<Message<object>> LoadThemeWithImages(string themeId)
    {
        QuickConnectThemeWithImages? quickConnectThemeWithImages = await _themeDbRepo.FetchByThemeIdWithImages(themeId);

        // Success reports whether the fetched theme's id differs from "default", and the theme is
        // sent either way. The fetched value must not be null here, or reading ConnectThemeId
        // throws.
        var themeResponse = new ThemeResponse
        {
            Theme = quickConnectThemeWithImages!,
            Success = quickConnectThemeWithImages!.ConnectThemeId != "default",
            Message = "Failed to load theme"
        };
        return new Message<object>
        {
            Content = themeResponse,
            ContentType = "ThemeResponse"
        };
    }

    private async Task<Message<object>> DeleteTheme(string themeId)
    {
        // The theme id is first mapped to a tenant id, and the delete is then made by tenant. This
        // lookup runs outside the try, so its errors leave the handler instead of becoming a
        // failure reply.
        var tenantId = await _themeDbRepo.FetchTenantId(themeId);
        var themeResponse = new ThemeResponse();
        try
        {
            await _themeDbRepo.DeleteTheme(tenantId);
            themeResponse.Success = true;
            themeResponse.Message = "Successfully deleted theme";
        }
        catch (Exception ex)
        {
            themeResponse.Success = false;
            // A delete error becomes Success false, with the exception message appended to the
            // reply text.
            themeResponse.Message = "Failed to delete theme. " + ex.Message;
        }

        return new Message<object>
        {
            Content = themeResponse,
            ContentType = "ThemeResponse"
        };
    }

    private async Task<Message<object>> LoadTheme(string themeId)
    {
        // Unlike LoadThemeWithImages, Success here only reflects whether the repository returned a
        // theme.
        QuickConnectThemeWithImages? quickConnectThemeWithImages = await _themeDbRepo.FetchByThemeIdWithImages(themeId);

        var themeResponse = new ThemeResponse
        {
            Theme = quickConnectThemeWithImages,
            Success = quickConnectThemeWithImages != null,
            Message = "Failed to load theme"
        };
        return new Message<object>
        {
            Content = themeResponse,
            ContentType = "ThemeResponse"
        };
    }

    private async Task<Message<object>> LoadThemeByTenantId(string tenantId)
    {
        // Uses the same repository call as LoadThemeWithImagesByTenantId, so both request types
        // return the same theme. This one also sets a Message.
        var quickConnectThemeWithImages = await _themeDbRepo.FetchByTenantIdWithImages(tenantId);

        var themeResponse = new ThemeResponse
        {
            Theme = quickConnectThemeWithImages,
            Success = quickConnectThemeWithImages != null,
            Message = "Failed to load theme"
        };
        return new Message<object>
        {
            Content = themeResponse,
            ContentType = "ThemeResponse"
        };
    }

    private async Task<Message<object>> LoadThemeWithImagesByTenantId(string tenantId)
    {
        var quickConnectThemeWithImages = await _themeDbRepo.FetchByTenantIdWithImages(tenantId);
        var themeResponse = new ThemeResponse
        {
            Theme = quickConnectThemeWithImages,
            Success = quickConnectThemeWithImages != null,
        };
        return new Message<object>
        {
            Content = themeResponse,
            ContentType = "ThemeResponse"
        };
    }

    private Task<Message<object>> FetchSplashScreenForTenant(string tenantId)
    {
        // The cache read is synchronous and is returned as an already completed task. The finally
        // block logs the elapsed time and the byte count whether the read returns or throws. The
        // count is 0 when the bytes are null or the read failed.
        var stopwatch = Stopwatch.StartNew();
        byte[]? splashScreenBytes = null;
        try
        {
            splashScreenBytes = _splashScreenDiskCache.GetSplashScreenForTenant(tenantId);
            return Task.FromResult(new Message<object>()
            {
                Content = splashScreenBytes,
                ContentType = "SplashScreen"
            });
        }
        finally
        {
            stopwatch.Stop();
            _logger.JalviviaDebug(
                $"FetchSplashScreenForTenant for tenant {tenantId} took {stopwatch.ElapsedMilliseconds} ms. SplashScreenBytes:{splashScreenBytes?.Length ?? 0}");
        }
    }

    private Task<Message<object>> FetchCachedSplashScreenHashes()
    {
        var stopwatch = Stopwatch.StartNew();
        // Starts as an empty list so the finally block can log Count even when the cache call
        // throws.
        var splashScreenBytes = new List<ConnectSplashScreenHash>();
        try
        {
            splashScreenBytes = _splashScreenDiskCache.GetSplashScreenHashes();
            return Task.FromResult(new Message<object>()
            {
                Content = splashScreenBytes,
                ContentType = "SplashScreenHashes"
            });
        }
        finally
        {
            stopwatch.Stop();
            _logger.JalviviaDebug(
                $"FetchSplashScreenHashes took {stopwatch.ElapsedMilliseconds} ms. SplashScreenBytes:{splashScreenBytes.Count}");
        }
    }

    private async Task<Message<object>> SaveTheme(QuickConnectThemeWithImages theme)
    {
        ThemeResponse themeResponse;
        try
        {
            // Repository errors become Success false with the exception message appended, so no
            // exception leaves this method.
            await _themeDbRepo.SaveTheme(theme);
            themeResponse = new ThemeResponse()
            {
                Success = true,
                Message = "Theme was saved successfully."
            };
        }
        catch (Exception ex)
        {
            themeResponse = new ThemeResponse()
            {
                Success = false,
                Message = "Could not save theme. " + ex.Message
            };
        }
        return new Message<object>
        {
            Content = themeResponse,
            ContentType = "ThemeResponse"
        };
    }
}
