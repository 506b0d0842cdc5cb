/*
 * Shows the CONNECT API credentials (API URL, tenant id, client secret) and, for self-hosted
 * gateways, lets them be edited and saved. On first render it reads the license: for the cloud
 * gateway type matched in LoadCredentials, the credentials come from the license and are shown
 * read-only; otherwise they come from the saved configuration, with the secret decrypted. Edits go
 * into a separate draft object. Saving first proves the draft works by requesting a token, then
 * writes a rebuilt connection through SaveAndDeploy, and only then copies the draft into the
 * displayed fields. A spinner covers the page from OnInitialized until loading ends.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.ConnectApi;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Services;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Models;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("connectapi")]
[LayoutAttribute(typeof(Layout.MainLayout))]
public class ConnectAPI : ComponentBase
{
    [Inject] private ILogger<ConnectAPI> Logger { get; set; } = default!;
    [Inject] private IConnectApiClientFactory ConnectApiClientFactory { get; set; } = default!;
    [Inject] private IConfigV2RepoService ConfigRepo { get; set; } = default!;
    [Inject] private ILicenseReader LicenseReader { get; set; } = default!;

    private string _apiUrl = "";
    private string _tenantId = "";
    private string _clientSecret = "";
    /// <summary>
    /// Edits from the form land here. They reach _apiUrl, _tenantId and _clientSecret only through
    /// CommitDraftCredentials after a successful save, so Cancel or a failed save leaves the shown
    /// values untouched.
    /// </summary>
    private readonly ConnectApiCredentialsDraft _draftCredentials = new();
    /// <summary>
    /// Kept from the loaded connection so that a save reuses the same ids; when left empty,
    /// SaveSelfHostedCredentials generates a new GUID.
    /// </summary>
    private string _connectionId = "";
    private string _cloudId = "";
    private string _gatewayType = "";

    private bool _isDorviLiaCloud;
    private bool _isEditing;
    private bool _isSaving;
    /// <summary>
    /// Whitespace-only values count as missing. This decides whether the page opens in edit mode
    /// after loading, and it is passed to the form as CanCancel.
    /// </summary>
    private bool _hasCompleteCredentials =>
        !string.IsNullOrWhiteSpace(_apiUrl) &&
        !string.IsNullOrWhiteSpace(_tenantId) &&
        !string.IsNullOrWhiteSpace(_clientSecret);
    /// <summary>
    /// Cloud mode always wins: even with _isEditing set, a license-sourced page only shows the
    /// read-only view.
    /// </summary>
    private bool _showEditView => !_isDorviLiaCloud && _isEditing;
    private bool _showConnectApiSpinner;

    private string _saveError = "";

    /// <summary>
    /// Stays null until the self-hosted path loads it, and in cloud mode it is never loaded, so
    /// SaveSelfHostedCredentials refuses to run without it. Its DataFreshness is handed to
    /// SaveAndDeploy and replaced with the value returned.
    /// </summary>
    private FullConfig? _config;

    /// <summary>
    /// Both the loader block and the content block are always rendered. These classes hide one of
    /// them with k-hidden, and they are set together by ShowSpinner and HideConnectApiSpinner.
    /// </summary>
    private string _contentContainerClass = string.Empty;
    private string _loaderContainerClass = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", _loaderContainerClass);
        builder.OpenComponent<TelerikStackLayout>(2);
        builder.AddComponentParameter(3, "Height", "100%");
        builder.AddComponentParameter(4, "VerticalAlign", StackLayoutVerticalAlign.Stretch);
        builder.AddComponentParameter(5, "HorizontalAlign", StackLayoutHorizontalAlign.Stretch);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(outerStack =>
        {
            outerStack.OpenComponent<TelerikStackLayout>(7);
            outerStack.AddComponentParameter(8, "Orientation", StackLayoutOrientation.Vertical);
            outerStack.AddComponentParameter(9, "HorizontalAlign", StackLayoutHorizontalAlign.Stretch);
            outerStack.AddComponentParameter(10, "Spacing", "20px");
            outerStack.AddAttribute(11, "ChildContent", (RenderFragment)(innerStack =>
            {
                innerStack.OpenComponent<TelerikLoader>(12);
                innerStack.AddComponentParameter(13, "Visible", _showConnectApiSpinner);
                innerStack.AddComponentParameter(14, "Size", "lg");
                innerStack.AddComponentParameter(15, "ThemeColor", "tertiary");
                innerStack.AddComponentParameter(16, "Type", LoaderType.ConvergingSpinner);
                innerStack.CloseComponent();
                innerStack.AddMarkupContent(17, "<h2>Loading CONNECT API Credentials</h2>");
            }));
            outerStack.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", _contentContainerClass);
        builder.OpenComponent<Collapsible>(20);
        builder.AddComponentParameter(21, "Title", "CONNECT API Credentials");
        builder.AddAttribute(22, "Content", (RenderFragment)(content =>
        {
            content.OpenElement(23, "div");
            content.AddAttribute(24, "class", "k-d-flex k-flex-col k-gap-4");
            // The form is bound to the draft, never to the committed fields; the read-only view
            // shows the committed fields.
            if (_showEditView)
            {
                content.OpenComponent<ConnectApiCredentialsForm>(25);
                content.AddComponentParameter(26, "Credentials", _draftCredentials);
                content.AddComponentParameter(27, "SaveError", _saveError);
                content.AddComponentParameter(28, "IsSaving", _isSaving);
                content.AddComponentParameter(29, "CanCancel", _hasCompleteCredentials);
                content.AddComponentParameter(30, "OnSave", EventCallback.Factory.Create(this, SaveSelfHostedCredentials));
                content.AddComponentParameter(31, "OnCancel", EventCallback.Factory.Create(this, CancelEdit));
                content.CloseComponent();
            }
            else
            {
                content.OpenComponent<ConnectApiCredentialsView>(32);
                content.AddComponentParameter(33, "ApiUrl", _apiUrl);
                content.AddComponentParameter(34, "TenantId", _tenantId);
                content.AddComponentParameter(35, "ClientSecret", _clientSecret);
                content.CloseComponent();
                // The Edit button exists only for self-hosted gateways, since license-sourced
                // credentials cannot be changed here.
                if (!_isDorviLiaCloud)
                {
                    content.OpenElement(36, "div");
                    content.OpenComponent<TelerikButton>(37);
                    content.AddComponentParameter(38, "ThemeColor", "primary");
                    content.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEdit));
                    content.AddAttribute(40, "ChildContent", (RenderFragment)(button => button.AddContent(41, "Edit")));
                    content.CloseComponent();
                    content.CloseElement();
                }
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        ShowSpinner();
    }

    /// <summary>
    /// Loading runs after the first render, so the spinner set in OnInitialized is painted first.
    /// The finally block hides the spinner and re-renders even when reading the license or config
    /// throws; the exception still propagates.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        try
        {
            var license = await LicenseReader.GetCurrentLicenseAsync();
            await LoadCredentials(license);
        }
        finally
        {
            HideConnectApiSpinner();
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task LoadCredentials(DorviLiaLicense license)
    {
        _gatewayType = LicenseReader.GetGatewayType(license);
        // Case-insensitive, so any casing of the gateway type in the license selects cloud mode.
        _isDorviLiaCloud = string.Equals(_gatewayType, "dorvilia cloud", StringComparison.OrdinalIgnoreCase);

        if (_isDorviLiaCloud)
        {
            Logger.JalviviaDebug("Loading CONNECT API credentials from license");
            var clouds = LicenseReader.GetClouds(license);
            // Only the first cloud in the license is used. A missing cloud or security section
            // flows through the null-conditionals and ends up as empty strings in SetCredentials.
            var cloud = clouds.FirstOrDefault();
            var security = LicenseReader.GetCloudSecurity(license);

            SetCredentials(cloud?.APIUrl, security?.GatewayTenantKey, security?.GatewayTenantSecret, cloud);
            return;
        }

        _config = await ConfigRepo.GetSavedConfig();
        var connection = _config.GatewayCloudConnection;
        // This covers both a missing connection and one of another type. The page goes straight to
        // editing, and since ResetDraftCredentials is not called, the draft keeps the values it
        // was constructed with.
        if (connection?.ConnectionType != ConnectionType.CONNECT_API)
        {
            _isEditing = true;
            return;
        }

        Logger.JalviviaDebug("Loading CONNECT API credentials from config");
        var userDetail = connection?.GatewayClouds?.FirstOrDefault();
        var cloudSecurity = connection?.GatewaySecurity;

        // An empty id here makes the next save create a fresh connection id.
        _connectionId = connection?.Id ?? "";
        SetCredentials(
            userDetail?.APIUrl,
            cloudSecurity?.GatewayTenantKey,
            EncryptionHelper.tryDecrypt(cloudSecurity?.GatewayTenantSecret),
            userDetail);
        // For example, if the URL and tenant id are present but the stored secret decrypts to
        // blank, the page opens in edit mode.
        _isEditing = !_hasCompleteCredentials;
        ResetDraftCredentials();
    }

    /// <summary>
    /// Normalises every null input to an empty string, so the committed fields are never null.
    /// </summary>
    private void SetCredentials(
        string? apiUrl,
        string? tenantId,
        string? clientSecret,
        GatewayCloudUserDetail? cloud)
    {
        _apiUrl = apiUrl ?? "";
        _tenantId = tenantId ?? "";
        _clientSecret = clientSecret ?? "";
        _cloudId = cloud?.CloudId ?? "";
    }

    /// <summary>
    /// Re-seeds the draft from the committed values, so edits abandoned earlier do not reappear.
    /// </summary>
    private void OpenEdit()
    {
        _saveError = "";
        ResetDraftCredentials();
        _isEditing = true;
    }

    /// <summary>
    /// Discarding works by copying the committed values back over the draft.
    /// </summary>
    private void CancelEdit()
    {
        _saveError = "";
        ResetDraftCredentials();
        _isEditing = false;
    }

    private void ResetDraftCredentials()
    {
        _draftCredentials.ApiUrl = _apiUrl;
        _draftCredentials.TenantId = _tenantId;
        _draftCredentials.ClientSecret = _clientSecret;
    }

    private void CommitDraftCredentials()
    {
        _apiUrl = _draftCredentials.ApiUrl;
        _tenantId = _draftCredentials.TenantId;
        _clientSecret = _draftCredentials.ClientSecret;
    }

    /// <summary>
    /// The order is: clear the previous error, require the loaded config, trim, validate, save,
    /// then commit. Every failure sets _saveError and leaves _isEditing true, so the form stays
    /// open with the message.
    /// </summary>
    private async Task SaveSelfHostedCredentials()
    {
        _saveError = "";

        if (_config == null)
        {
            _saveError = "Configuration has not been loaded.";
            return;
        }

        // Trimming before validation keeps stray spaces out of URL parsing, out of the token
        // request and out of what gets saved.
        _draftCredentials.Trim();

        try
        {
            // Set inside the try, so the finally block clears it on the validation-failure return
            // and on exceptions alike.
            _isSaving = true;

            var isValid = await ValidateSelfHostedCredentials();
            if (!isValid)
            {
                _saveError = "The CONNECT API credentials are incorrect or the URL cannot be reached.";
                return;
            }

            // The whole connection is rebuilt from the draft rather than patched. Only the
            // connection id and cloud id carry over from what was loaded, and the coordinates are
            // fixed to "0".
            var connection = new GatewayCloudConnection
            {
                Id = string.IsNullOrWhiteSpace(_connectionId) ? Guid.NewGuid().ToString() : _connectionId,
                Name = "CONNECT API",
                ConnectionType = ConnectionType.CONNECT_API,
                ApiIntegration = new List<APIIntegration> { APIIntegration.CONNECT_API },
                Enabled = true,
                Connected = true,
                GatewayType = _gatewayType,
                GatewayClouds = new List<GatewayCloudUserDetail>
                {
                    new GatewayCloudUserDetail
                    {
                        CloudId = string.IsNullOrWhiteSpace(_cloudId) ? Guid.NewGuid().ToString() : _cloudId,
                        APIUrl = _draftCredentials.ApiUrl,
                        Latitude = "0",
                        Longitude = "0"
                    }
                },
                GatewaySecurity = new SynergyCloudSecurity
                {
                    GatewayTenantKey = _draftCredentials.TenantId,
                    GatewayTenantSecret = _draftCredentials.ClientSecret
                }
            };

            // The draft is committed only after SaveAndDeploy returns. If it throws, the catch
            // keeps the old displayed values and the form stays open.
            _config.DataFreshness = await ConfigRepo.SaveAndDeploy(connection, _config.DataFreshness);
            CommitDraftCredentials();
            _isEditing = false;
        }
        catch (Exception ex)
        {
            _saveError = "Failed to save CONNECT API credentials.";
            Logger.JalviviaError(ex, _saveError);
        }
        finally
        {
            _isSaving = false;
        }
    }

    private async Task<bool> ValidateSelfHostedCredentials()
    {
        if (!Uri.TryCreate(_draftCredentials.ApiUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Logger.JalviviaWarning("Failed to validate CONNECT API credentials. ApiUrl is not an absolute HTTP URL.");
            return false;
        }

        var credentials = new Credentials
        {
            CloudId = string.IsNullOrWhiteSpace(_cloudId) ? "connect-api-save-validation" : _cloudId,
            PapiUrl = uri.ToString(),
            TenantId = _draftCredentials.TenantId,
            ClientSecret = _draftCredentials.ClientSecret
        };

        try
        {
            // A fresh client is created for each validation attempt. Any exception, including an
            // unreachable host, is logged and turned into false.
            var connectApiClient = ConnectApiClientFactory.Create();
            await connectApiClient.GetToken(credentials);
            return true;
        }
        catch (Exception ex)
        {
            Logger.JalviviaWarning(ex, "Failed to validate CONNECT API credentials.");
            return false;
        }
    }

    /// <summary>
    /// Shows the loader block and hides the content block; HideConnectApiSpinner does the reverse.
    /// </summary>
    private void ShowSpinner()
    {
        _showConnectApiSpinner = true;
        _contentContainerClass = "k-hidden";
        _loaderContainerClass = "theme-loader-container";
    }

    private void HideConnectApiSpinner()
    {
        _showConnectApiSpinner = false;
        _contentContainerClass = string.Empty;
        _loaderContainerClass = "k-hidden";
    }
}
