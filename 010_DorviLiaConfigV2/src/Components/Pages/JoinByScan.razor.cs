/*
 * Loads the tenant's fixed dial URIs and the "show-join-by-id-and-password" tenant setting when
 * the page initializes, and lets the user flip that setting. The tenant id comes from the first
 * stored provisioning credential, and the Connect API client is created first because every API
 * call goes through it. Load failures are kept as a message string, which OnAfterRender shows once
 * in a message box and then clears. Toggling saves the inverted value, takes whatever value the
 * server returns, and restores the old value if the save throws.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.ConfigV2.Components.Layout;

namespace DorviLia.ConfigV2.Components.Pages
{
	[Authorize(Policy = "ConfigAccess")]
	[Route("scantojoin")]
	[Layout(typeof(MainLayout))]
	public partial class JoinByScan : ComponentBase
	{
		private readonly string _authUrl = "https://login.microsoftonline.com/organizations/adminconsent?client_id=<client-id>&redirect_uri=https://vendor.example";
		private VeldelorMessageBox? _messageBox;
		private VeldelorMessageBox? _experimentalMessageBox;
		[Inject] private ILogger<JoinByScan> Logger { get; set; } = default!;
		private List<TenantDialUriInfoV4> _goDialUris = new();
		private string _goDialUriLoadError = string.Empty;
		private bool _showGoUriLoadSpinner = true;
		private string? _tenantId;
		private bool _toggled { get; set; }
		[Inject] private ICredentialsManager CredentialsManager { get; set; } = default!;
		[Inject] private IConnectApiClientFactory ConnectApiClientFactory { get; set; } = default!;
		private IConnectApiClient? _connectApiClient;
		/// <summary>
		/// Throws if read before OnInitializedAsync assigns the client, so no API call may run
		/// before initialization.
		/// </summary>
		private IConnectApiClient ConnectApiClient => _connectApiClient ?? throw new InvalidOperationException("ConnectApiClient not initialized");

		protected override async Task OnInitializedAsync()
		{
			_connectApiClient = ConnectApiClientFactory.Create();
			try
			{
				var allCreds = CredentialsManager.GetAllPapiCredentials();
				// Only the first credential is used, and it yields null when there are no
				// credentials, which the check below catches.
				_tenantId = allCreds.FirstOrDefault()?.TenantId;

				if (string.IsNullOrEmpty(_tenantId))
				{
					_goDialUriLoadError = "Could not find CONNECT tenant info for this page.";
					// Returning inside try still runs the finally block, so the spinner is hidden
					// even when no tenant is found.
					return;
				}

				var tenantInfoResponse = await ConnectApiClient.ConfigTenantInfoGet(new TenantInfoGetRequestV4
				{
					TenantId = _tenantId
				});

				// A null list in the response becomes an empty list, so later code never sees null
				// here.
				_goDialUris = tenantInfoResponse.GoDialUris ?? new List<TenantDialUriInfoV4>();

                TenantSettingGetResponseV4 response = await ConnectApiClient.ConfigTenantSettingGet(new TenantSettingGetRequestV4()
                {
                    SettingKey = "show-join-by-id-and-password"
                });

                // Only a case-insensitive "true" turns the toggle on; e.g. "True" gives true,
                // while null, "yes" or "1" give false.
                _toggled = bool.TryParse(response.SettingValue, out var parsed) && parsed;
            }
			catch (Exception ex)
			{
				_goDialUriLoadError = "Failed to load your companies fixed URI.";
				Logger.JalviviaError(ex, "Failed to load tenant info for Scan to JOIN page");
			}
			finally
			{
				_showGoUriLoadSpinner = false;
			}

			await base.OnInitializedAsync();
		}

		protected override void OnAfterRender(bool firstRender)
		{
			// The error is shown from render and cleared right after, so each load error appears
			// once and later renders do not repeat it.
			if (!string.IsNullOrWhiteSpace(_goDialUriLoadError))
			{
				_messageBox?.ShowError(_goDialUriLoadError, "Unable to load fixed URI", true);
				_goDialUriLoadError = string.Empty;
			}

			base.OnAfterRender(firstRender);
		}

		private async Task OnToggleButtonChanged()
		{
			// Kept so the catch block can undo the flip made on the next line before the save.
			var previousValue = _toggled;
			_toggled = !_toggled;

			try
			{
				_experimentalMessageBox?.ShowLoading("Saving setting...");
				var tenantSettingSaveResponse = await ConnectApiClient.ConfigTenantSettingSave(new TenantSettingSaveRequestV4
				{
					SettingKey = "show-join-by-id-and-password",
					SettingValue = _toggled.ToString()
				});

				// The server's returned value wins over the requested one, and an unparsable reply
				// leaves the toggle off.
				_toggled = bool.TryParse(tenantSettingSaveResponse.SettingValue, out var parsed) && parsed;
				var message = _toggled ? "enabled" : "disabled";
				_experimentalMessageBox?.ShowSuccess($"Manual ID/password page {message}.");
			}
			catch (Exception ex)
			{
				// Restores the state from before the click, so the toggle matches the last value
				// known to be stored.
				_toggled = previousValue;
				Logger.JalviviaError(ex, "Failed to save Scan to JOIN manual ID/password setting");
				_experimentalMessageBox?.ShowError($"Failed to save setting. {ex.Message}");
			}
		}
	}
}
