/*
 * Gets and saves tenant themes and splash screens by sending ThemeRequest messages through an RPC
 * client bound to the theme_provider exchange. Each method sets a RequestType constant and awaits
 * the typed reply within a fixed timeout. The methods differ in how failures surface: reads log
 * the error and return null or DefaultTheme, while SaveTheme throws. The two image methods answer
 * locally without sending any request.
 */
using Microsoft.Extensions.Logging;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models.Theming;
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Theming;

public class ThemeManagerRabbit : IThemeManager
{
	private readonly ILogger<ThemeManagerRabbit> _logger;
	private readonly IRabbitRpcClient _rabbitRpcClient;

	public ThemeManagerRabbit(IRabbitClient rabbitClient, ILoggerFactory loggerFactory)
	{
		_logger = loggerFactory.CreateLogger<ThemeManagerRabbit>();

		var publisherInfo = new PublisherInfo()
		{
			ExchangeName = "theme_provider",
			ExchangeType = "direct",
			RoutingKey = "theme_queue_binding_key",
		};
		// Each manager builds its own RPC client, and therefore has its own reply queue.
		_rabbitRpcClient = new RabbitRpcClient(rabbitClient, publisherInfo, loggerFactory);
	}

	public QuickConnectThemeWithImages? DefaultTheme { get; private set; }

	public async Task<QuickConnectThemeWithImages?> LoadThemeWithImagesByTenantId(string tenantId)
	{
		try
		{
			var themeRequest = new ThemeRequest
			{
				TenantId = tenantId,
				RequestType = ThemeRabbitRequestType.GetFullByTenantId
			};

			// Reads wait up to 6000 ms. A timeout, transport error or parse failure is caught
			// below, and a reply that is unsuccessful or has no theme also ends in null.
			var response = await _rabbitRpcClient.RequestAsync<ThemeRequest, ThemeResponse>(themeRequest, 6000);
			if (response.Success && response.Theme != null)
				return response.Theme;
		}
		catch (Exception ex)
		{
			_logger.JalviviaError(ex, $"An error occured to while trying to get theme by tenant id through rabbit, {ex.Message}");
		}
		return null;
	}

	public async Task<byte[]> FetchSplashScreenForTenant(string tenantId)
	{
		try
		{
			var themeRequest = new ThemeRequest
			{
				TenantId = tenantId,
				RequestType = ThemeRabbitRequestType.GetSplashScreenByTenantId
			};

			// The reply is parsed directly as a byte array, not as a ThemeResponse.
			return await _rabbitRpcClient.RequestAsync<ThemeRequest, byte[]>(themeRequest, 6000);
		}
		catch (Exception ex)
		{
			_logger.JalviviaError(ex, $"An error occured to while trying to get splash screen by tenant id through rabbit for tenant '{tenantId}', {ex.Message}");
		}
		return null;
	}

	public async Task<List<ConnectSplashScreenHash>> FetchSplashScreenHashes()
	{
		try
		{
			var themeRequest = new ThemeRequest
			{
				RequestType = ThemeRabbitRequestType.GetSplashScreenHashes
			};

			return await _rabbitRpcClient.RequestAsync<ThemeRequest, List<ConnectSplashScreenHash>>(themeRequest, 6000);
		}
		catch (Exception ex)
		{
			_logger.JalviviaError(ex, $"An error occured to while trying to get splash screen hashes through rabbit, {ex.Message}");
		}
		return null;
	}

	public async Task SaveTheme(QuickConnectThemeWithImages theme)
	{
		var themeRequest = new ThemeRequest()
		{
			Theme = theme,
			RequestType = ThemeRabbitRequestType.Save
		};

		// Unlike the read methods, errors from the request itself are not caught here and reach
		// the caller. An unsuccessful reply is logged and then thrown as an Exception carrying the
		// responder's message.
		var response = await _rabbitRpcClient.RequestAsync<ThemeRequest, ThemeResponse>(themeRequest, 10000);
		if (response.Success)
		{
			_logger.JalviviaDebug("Saved theme through rabbit");
		}
		else
		{
			_logger.JalviviaError("Failed to save theme through rabbit, " + response.Message);
			throw new Exception(response.Message);
		}
	}

    public async Task<QuickConnectTheme?> LoadThemeFromTenantId(string tenantId)
    {
        try
        {
            var themeRequest = new ThemeRequest()
            {
                TenantId = tenantId,
                RequestType = ThemeRabbitRequestType.GetByTenantID
            };

            // Any failure falls back to DefaultTheme, which can itself be null. This covers an
            // unsuccessful reply, a missing theme, and any exception such as the 10000 ms timeout.
            var response = await _rabbitRpcClient.RequestAsync<ThemeRequest, ThemeResponse>(themeRequest, 10000);
            if (response.Success && response.Theme != null)
            {
                return response.Theme;
			}
			else
			{
				_logger.JalviviaError("Failed to get theme through rabbit, " + response.Message);
                return DefaultTheme;
            }
        }
        catch (Exception ex)
        {
			_logger.JalviviaError(ex, $"Failed to get theme through rabbit, {ex.Message}");
            return DefaultTheme;
        }
    }

    public Task<SKBitmap?> LoadOriginalImage(string themeId, bool showConnectingDialog = false)
    {
        // Returns a 1x1 transparent bitmap at once without asking the theme service, and ignores
        // themeId and showConnectingDialog.
        return Task.FromResult(SkiaBitmapExtensions.CreateSolidColor(1, 1, SKColors.Transparent));
    }

    public Task<string> LoadLogoAsDataString(string tenantId)
    {
        // Completes at once without sending a request, and ignores tenantId.
        return Task.FromResult("");
    }
}
