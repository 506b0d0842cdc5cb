/*
 * Blazor page that shows and saves one on/off tenant setting through the CONNECT config API. On
 * initialization it creates an API client, takes the tenant id from the first stored PAPI
 * credential, and reads the setting. Toggling flips the local flag, saves it, then adopts the
 * value the server returns; on failure the flip is undone and an error is shown. The client must
 * be created in OnInitializedAsync before any toggle, or the ConnectApiClient property throws.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("trueviewengage")]
[Layout(typeof(MainLayout))]
public partial class TrueViewEngage : ComponentBase
{
    [Inject] private ICredentialsManager CredentialsManager { get; set; }
    [Inject] private IConnectApiClientFactory ConnectApiClientFactory { get; set; }
    [Inject] private ILogger<TrueViewEngage> Logger { get; set; }

    private VeldelorMessageBox? _messageBox;

    private bool _toggled;
    private string? _tenantId;
    private IConnectApiClient? _connectApiClient;
    /// <summary>
    /// Throws InvalidOperationException if used before OnInitializedAsync assigns the client.
    /// </summary>
    private IConnectApiClient ConnectApiClient => _connectApiClient ?? throw new InvalidOperationException("ConnectApiClient not initialized");
    private const string _settingsKey = "gatewayconfig.SKY_MS_TRUE_VIEW_ENGAGE";

    protected override async Task OnInitializedAsync()
    {
        _connectApiClient = ConnectApiClientFactory.Create();
        try
        {
            // Only the first credential's tenant is used; with no credentials or an empty tenant
            // id, loading is skipped and the toggle stays off.
            _tenantId = CredentialsManager.GetAllPapiCredentials().FirstOrDefault()?.TenantId;

            if (string.IsNullOrEmpty(_tenantId))
            {
                Logger.JalviviaError("Could not find CONNECT tenant info for this page.");
                return;
            }

            var tenantSettingGetRequest = new TenantSettingGetRequestV4 { SettingKey = _settingsKey };
            var existingSetting = await ConnectApiClient.ConfigTenantSettingGet(tenantSettingGetRequest);
            // Anything that does not parse as true counts as off: "True" or "true" turns it on,
            // while null, "yes" or "1" leaves it off.
            _toggled = bool.TryParse(existingSetting.SettingValue, out var val) && val;
        }
        catch (Exception ex)
        {
            Logger.JalviviaError(ex, "Failed to load tenant setting for True View Engage");
        }

        await base.OnInitializedAsync();
    }

    private async Task OnToggleButtonChanged()
    {
        // Flipped before saving; the catch block flips it back.
        _toggled = !_toggled;
        try
        {
            _messageBox?.ShowLoading("Saving setting...");

            var saveRequest = new TenantSettingSaveRequestV4
            {
                SettingKey = _settingsKey,
                SettingValue = _toggled.ToString()
            };

            var result = await ConnectApiClient.ConfigTenantSettingSave(saveRequest);
            // The value the server stores wins over the one requested.
            _toggled = bool.TryParse(result.SettingValue, out var val) && val;

            var state = _toggled ? "enabled" : "disabled";
            _messageBox?.ShowSuccess($"True View Engage {state}.");
        }
        catch (Exception ex)
        {
            // Undoes the flip made at the top of the method.
            _toggled = !_toggled;
            Logger.JalviviaError(ex, "Failed to save True View Engage setting");
            _messageBox?.ShowError($"Failed to save setting. {ex.Message}");
        }
    }
}
