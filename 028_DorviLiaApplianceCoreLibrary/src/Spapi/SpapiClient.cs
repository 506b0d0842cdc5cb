using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Appliance.Core.Library.Models.Spapi;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging.Abstractions;


namespace DorviLia.Appliance.Core.Library.Spapi
{
	/// <summary>
	/// The tenant request goes out as JSON and the reply is read back as JSON.
	/// </summary>
	public class SpapiClient : ISpapiClient
	{
		private ILogger<SpapiClient> _clientLogger;
		private readonly HttpClient _httpClient;

		public SpapiClient(IHttpClientFactory httpClientFactory, Microsoft.Extensions.Logging.ILogger<SpapiClient>? logger)
		{
			_clientLogger = logger;

			// The relative "api/tenant/create" path resolves against the base address configured
			// for this named client.
			_httpClient = httpClientFactory.CreateClient("SpapiClient"); // kopplas till "appsettings.json" "HttpClients" för konfiguration
		}

		/// <summary>
		/// Sends <see cref="TenantRequestPayload"/> to SPAPI with orig password, exception is catched and null is returned if connection fails or something else went wrong)
		/// </summary>
		/// <param name="request"><see cref="TenantRequestPayload"/></param>
		public async Task<TenantResponsePayload?> CreateClientRequestAsync(TenantRequestPayload request)
		{
			// Any failure, including a non-success status, is logged and turned into null. A JSON
			// null body also yields null.
			try
			{
				HttpResponseMessage response = await _httpClient.PostAsJsonAsync("api/tenant/create", request);
				response.EnsureSuccessStatusCode();

				TenantResponsePayload? result = await response.Content.ReadFromJsonAsync<TenantResponsePayload>();
				return result;
			}
			catch (Exception ex)
			{
				_clientLogger.JalviviaError("Failed to create a tenant: " + ex.Message);
				return null;
			}
		}
	}
}
