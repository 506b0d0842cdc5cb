using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Certificates;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConfigV2.Services;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.Certificates;
using DorviLia.Config.Library.Models.V2;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Certificates;

/// <summary>
/// Access requires the "ConfigAccess" authorization policy.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class CertificatesMode : ComponentBase
{
    /// <summary>
    /// When no dialog factory is cascaded, Save skips the confirmation step entirely and goes ahead
    /// with deletions and saving.
    /// </summary>
    [CascadingParameter] private Telerik.Blazor.DialogFactory Dialogs { get; set; } = null!;

    /// <summary>
    /// Saved baseline: HasUnsavedChanges compares against it, Cancel reclones from it, and a
    /// successful Save overwrites its certificate config and video systems.
    /// </summary>
    [Parameter, EditorRequired] public FullConfig? Config { get; set; }
    /// <summary>
    /// Any entry here makes lobby cleanup required on a mode change; after a successful cleanup
    /// this same list instance is cleared, so the caller's list is emptied too.
    /// </summary>
    [Parameter, EditorRequired] public List<LobbyCertificateRow> LobbyUsers { get; set; } = [];
    [Parameter] public EventCallback OnSave { get; set; }

    [Inject] private ICredentialsManager CredentialsManager { get; set; } = null!;
    [Inject] private ILobbyCertificateRepo LobbyCertificateRepo { get; set; } = null!;
    [Inject] private IVideoSystemDeviceCertificatesRepo VideoSystemDeviceCertificatesRepo { get; set; } = null!;
    [Inject] private IConnectApiClientFactory ConnectApiClientFactory { get; set; } = null!;
    [Inject] private CertificateGenerator CertificateGenerator { get; set; } = null!;
    [Inject] private ILogger<CertificatesMode> Logger { get; set; } = null!;
    [Inject] private IConfigV2RepoService ConfigRepo { get; set; } = null!;

    /// <summary>
    /// Working copy that all edits go to; while it is null only the message box is rendered.
    /// </summary>
    private FullConfig? _editingConfig;
    private DorviLia.BlazorComponentLibrary.Components.VeldelorMessageBox? _messageBox;

    /// <summary>
    /// Only the three certificate fields are compared, so edits to video systems alone do not count
    /// as unsaved changes.
    /// </summary>
    private bool HasUnsavedChanges => !CertificateConfigsMatch(Config?.TeamsCertificateConfig, _editingConfig?.TeamsCertificateConfig);

    /// <summary>
    /// Highlights the Save button as "primary" only while the certificate fields differ from the
    /// saved config.
    /// </summary>
    private string _saveButtonColor => HasUnsavedChanges ? "primary" : "base";

    private IConnectApiClient? _connectApiClient;
    /// <summary>
    /// Throws if any API call is made before OnParametersSet has created the client.
    /// </summary>
    private IConnectApiClient ConnectApiClient => _connectApiClient ?? throw new InvalidOperationException("ConnectApiClient not initialized");

    /// <summary>
    /// Render tree built by hand with fixed sequence numbers per call site; the message box is
    /// rendered before the null check so its reference is captured even without a config.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DorviLia.BlazorComponentLibrary.Components.VeldelorMessageBox>(0);
        builder.AddComponentReferenceCapture(1,
            value => _messageBox = (DorviLia.BlazorComponentLibrary.Components.VeldelorMessageBox)value);
        builder.CloseComponent();

        if (_editingConfig == null) return;

        builder.OpenComponent<CertificateModeSelect>(2);
        builder.AddComponentParameter(3, "Auto", _editingConfig.TeamsCertificateConfig.AutoGenerateCertificates);
        builder.AddComponentParameter(4, "OnChange", EventCallback.Factory.Create<bool>(this, OnCertificateModeSelect));
        builder.CloseComponent();

        // The root certificate panel is shown only in auto mode, and it edits the clone's
        // certificate config directly.
        if (_editingConfig.TeamsCertificateConfig.AutoGenerateCertificates)
        {
            builder.OpenComponent<TeamsRootCertificate>(5);
            builder.AddComponentParameter(6, "TeamsCertificateConfig", _editingConfig.TeamsCertificateConfig);
            builder.AddComponentParameter(7, "OnGenerateRootCertificate",
                EventCallback.Factory.Create(this, GenerateRootCertificateClick));
            builder.CloseComponent();
        }

        builder.AddMarkupContent(8, "<div class=\"mb-4\"></div>\n  ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "k-d-flex k-gap-2");

        builder.OpenComponent<TelerikButton>(11);
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddComponentParameter(13, "ThemeColor", _saveButtonColor);
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, "Save")));
        builder.CloseComponent();

        builder.AddMarkupContent(16, "\n    ");

        builder.OpenComponent<TelerikButton>(17);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => content.AddContent(20, "Cancel")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs whenever the parent supplies parameters, so any pending edits are discarded and a new
    /// API client is created each time.
    /// </summary>
    protected override void OnParametersSet()
    {
        _editingConfig = Config.DeepClone();
        _connectApiClient = ConnectApiClientFactory.Create();
    }

    /// <summary>
    /// Only flips the flag on the clone; deletions and root generation happen later, in Save.
    /// </summary>
    private void OnCertificateModeSelect(bool autoMode)
    {
        var c = _editingConfig;
        if (c == null) return;

        c.TeamsCertificateConfig.AutoGenerateCertificates = autoMode;
    }

    /// <summary>
    /// Save works in this order: detect a mode change, clear the root certificate when switching to
    /// custom, confirm, generate a root certificate if needed, delete device certificates, delete
    /// lobby certificates, save and deploy, then copy back into Config.
    /// </summary>
    private async Task Save()
    {
        try
        {
            if (Config != null && _editingConfig != null)
            {
                // Video systems that hold a certificate id are captured before anything is
                // deleted; their count is used in the warning text and the log.
                var deviceCertificateCleanupRequired = _editingConfig.VideoSystems
                    .Where(x => !string.IsNullOrEmpty(x.CertificateId))
                    .ToList();
                var deviceCertificateCleanupIsRequired = deviceCertificateCleanupRequired.Any();
                var lobbyCertificateCleanupIsRequired = LobbyUsers.Any();

                var certificateConfigurationModeChanged =
                    Config.TeamsCertificateConfig.AutoGenerateCertificates !=
                    _editingConfig.TeamsCertificateConfig.AutoGenerateCertificates;
                // Root generation is needed whenever auto mode is selected and the pfx or the
                // password is blank, even if the mode did not change.
                var generateRootRequired = _editingConfig.TeamsCertificateConfig.AutoGenerateCertificates &&
                                           !HasRootCertificate(_editingConfig.TeamsCertificateConfig);

                // The root certificate is cleared on the clone before confirmation; if the user
                // declines, Cancel reclones from Config and the cleared values are thrown away.
                if (certificateConfigurationModeChanged &&
                    !_editingConfig.TeamsCertificateConfig.AutoGenerateCertificates &&
                    HasRootCertificate(_editingConfig.TeamsCertificateConfig))
                {
                    _editingConfig.TeamsCertificateConfig.RootCertificatePfxBase64 = null;
                    _editingConfig.TeamsCertificateConfig.RootCertificatePassword = null;
                }

                if (Dialogs != null && certificateConfigurationModeChanged)
                {
                    var warning = "";
                    var confirmationRequired = false;

                    // Switching to auto asks only when certificates exist; switching to custom
                    // always asks because the root certificate is lost.
                    if (_editingConfig.TeamsCertificateConfig.AutoGenerateCertificates &&
                        (deviceCertificateCleanupIsRequired || lobbyCertificateCleanupIsRequired))
                    {
                        confirmationRequired = true;
                        warning = $"Switching from Custom to Auto will delete " +
                                  $"{BuildCertificateDeletionWarning(deviceCertificateCleanupRequired.Count, LobbyUsers.Count)}";
                    }

                    if (!_editingConfig.TeamsCertificateConfig.AutoGenerateCertificates)
                    {
                        confirmationRequired = true;
                        warning = "Switching from Auto to Custom will delete the existing root certificate";
                        // For example, 2 devices and 1 lobby user give "...delete the existing
                        // root certificate, and 2 device certificates and 1 lobby certificate. Are
                        // you sure you want to do this?".
                        var additionalWarnings = BuildCertificateDeletionWarning(deviceCertificateCleanupRequired.Count, LobbyUsers.Count);
                        if (!string.IsNullOrWhiteSpace(additionalWarnings))
                        {
                            warning += $", and {additionalWarnings}";
                        }
                    }

                    if (confirmationRequired)
                    {
                        var response = await Dialogs.ConfirmAsync($"{warning}. Are you sure you want to do this?",
                            "Confirmation");
                        if (!response)
                        {
                            // Declining resets the clone and clears the message box, so nothing is
                            // deleted or saved.
                            await Cancel();
                            _messageBox?.Clear();
                            return;
                        }
                    }
                }

                // Generation runs before any deletion, so a tenant lookup failure reaches the
                // general catch below and nothing is deleted or saved.
                if (generateRootRequired)
                {
                    _messageBox?.ShowLoading("Generating root certificate");
                    await GenerateRootCertificate();
                }

                _messageBox?.ShowLoading("Saving certificate settings");

                //cleanup certificates on SKY and Connect in the event that the configuration mode changed and
                //that there are existing custom certs
                if (certificateConfigurationModeChanged && deviceCertificateCleanupIsRequired)
                {
                    Logger.JalviviaInformation(
                        $"Switching between Auto and Custom certificates, deleting {deviceCertificateCleanupRequired.Count} device certificates");
                    // Stops at the first failure without saving; devices handled before it are
                    // already deleted, and their ids are cleared only on the clone.
                    foreach (var videoSystem in deviceCertificateCleanupRequired)
                    {
                        var success = await DeleteCertificateForDevice(videoSystem);
                        if (!success)
                        {
                            return;
                        }
                    }
                }

                //cleanup certificates in the event that the configuration mode changed and that there
                //are existing custom certs
                if (certificateConfigurationModeChanged && lobbyCertificateCleanupIsRequired)
                {
                    Logger.JalviviaInformation(
                        $"Switching between Auto and Custom certificates, deleting {LobbyUsers.Count} lobby certificates");
                    var lobbyCertDeleted = await DeleteLobbyCertificates(LobbyUsers);
                    if (!lobbyCertDeleted)
                    {
                        return;
                    }

                    // Cleared only after every lobby certificate has been deleted, so a failed run
                    // leaves the list intact.
                    LobbyUsers.Clear();
                }

                //save config changes (cert and video system changes)
                await ConfigRepo.SaveAndDeploy(_editingConfig, "", "");

                // Clones are copied back so that Config and the working copy do not share objects,
                // and HasUnsavedChanges becomes false.
                Config.TeamsCertificateConfig = _editingConfig.TeamsCertificateConfig.DeepClone();
                Config.VideoSystems = _editingConfig.VideoSystems.DeepClone();
                await OnSave.InvokeAsync();

                _messageBox?.ShowSuccess("Certificate settings saved");
            }
        }
        catch (OutdatedException)
        {
            _messageBox?.ShowError(
                "Could not save because the data on this page is outdated. Please refresh the page and try again.", "", true);
        }
        catch (ValidationException ex)
        {
            _messageBox?.ShowError($"Validation failed: {ex.Message}", "", true);
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError($"Failed to save: {ex.Message}", "", true);
        }
    }

    //Delete the certificates from CONNECT and remove our reference to them
    private async Task<bool> DeleteCertificateForDevice(VideoSystemVM videoSystem)
    {
        if (string.IsNullOrEmpty(videoSystem.CertificateId)) return true;

        try
        {
            await ConnectApiClient.DeviceCertDelete(new DeviceCertDeleteRequestV4
            {
                CertificateId = videoSystem.CertificateId
            });
        }
        catch (FileNotFoundException)
        {
            //do nothing, this just means that the certificate doesn't exist in the cloud anymore, which is fine since we're deleting it anyway
        }
        catch (Exception ex)
        {
            var message = $"Failed to delete certificate from CONNECT for device. {ex.Message}";
            Logger.JalviviaError(message);
            _messageBox?.ShowError(message, "", true);
            return false;
        }

        try
        {
            await VideoSystemDeviceCertificatesRepo.Delete(videoSystem.UniqueId);
        }
        catch (Exception ex)
        {
            var message = $"Failed to delete certificate from local database for device. {ex.Message}";
            Logger.JalviviaError(message);
            _messageBox?.ShowError(message, "", true);
            return false;
        }

        videoSystem.CertificateId = null;
        return true;
    }

    /// <summary>
    /// Fetches all cloud lobby certificates once and reuses that list for every user instead of
    /// querying per user; it stops and returns false at the first user that fails.
    /// </summary>
    private async Task<bool> DeleteLobbyCertificates(List<LobbyCertificateRow> lobbyUsersWithCertificates)
    {
        LobbyCertGetAllResponseV1 connectCertificates;

        try
        {
            connectCertificates = await ConnectApiClient.LobbyCertGetAll();
        }
        catch (Exception ex)
        {
            var message = $"Failed to load lobby certificates from CONNECT. {ex.Message}";
            Logger.JalviviaError(ex, message);
            _messageBox?.ShowError(message, "", true);
            return false;
        }

        foreach (var lobbyUser in lobbyUsersWithCertificates)
        {
            var success = await DeleteCertificateForLobbyUser(lobbyUser, connectCertificates);
            if (!success)
            {
                return false;
            }
        }

        return true;
    }

    private async Task<bool> DeleteCertificateForLobbyUser(LobbyCertificateRow lobbyUser,
        LobbyCertGetAllResponseV1 connectCertificates)
    {
        try
        {
            //find the cloud certificate id for the lobby user
            var cert =
                connectCertificates?.FirstOrDefault(x => x.Certificate == lobbyUser.Certificate);
            if (cert != null)
            {
                await ConnectApiClient.LobbyCertDelete(new LobbyCertDeleteRequestV1
                {
                    LobbyCertificateId = cert.LobbyCertificateId
                });
            }
        }
        catch (FileNotFoundException)
        {
            //do nothing, this just means that the certificate doesn't exist in the cloud anymore, which is fine since we're deleting it anyway
        }
        catch (Exception ex)
        {
            var message =
                $"Failed to delete lobby certificate from CONNECT for user '{lobbyUser.UserPrincipalName}'. {ex.Message}";
            Logger.JalviviaError(ex, message);
            _messageBox?.ShowError(message, "", true);
            return false;
        }

        try
        {
            await LobbyCertificateRepo.Delete(lobbyUser.UserPrincipalName);
        }
        catch (Exception ex)
        {
            var message =
                $"Failed to delete lobby certificate from local database for user '{lobbyUser.UserPrincipalName}'. {ex.Message}";
            Logger.JalviviaError(ex, message);
            _messageBox?.ShowError(message, "", true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Uses the tenant id of the first stored credentials and throws when it is missing or empty.
    /// </summary>
    private async Task<string> GetCompactTenantId()
    {
        var tenantId = CredentialsManager.GetAllPapiCredentials().FirstOrDefault()?.TenantId;
        if (string.IsNullOrEmpty(tenantId)) throw new Exception("Missing tenant id");
        var tenantInfo = await ConnectApiClient.ConfigTenantInfoGet(new TenantInfoGetRequestV4
        {
            TenantId = tenantId
        });
        // Prefers the compact tenant id of the dial URI whose type is "AUTO" and falls back to the
        // raw tenant id when there is none.
        var uriType = tenantInfo.GoDialUris.FirstOrDefault(x => x.Type == "AUTO")?.CompactTenantId;
        return uriType ?? tenantId;
    }

    /// <summary>
    /// Button handler that wraps generation with loading, success and error messages; Save calls
    /// GenerateRootCertificate directly, so there its errors reach Save's own catch.
    /// </summary>
    private async Task GenerateRootCertificateClick()
    {
        _messageBox?.ShowLoading("Generating root certificate");
        try
        {
            await GenerateRootCertificate();
            _messageBox?.ShowSuccess("Root certificate generated");
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError($"Failed to generate root certificate. {ex.Message}", "", true);
        }
    }

    /// <summary>
    /// Writes the pfx as base64 and its password into the clone only; they are stored when Save
    /// runs.
    /// </summary>
    private async Task GenerateRootCertificate()
    {
        if (_editingConfig == null) return;

        var tenantId = await GetCompactTenantId();
        Logger.JalviviaInformation("Generating teams root certificate for tenant " + tenantId);
        var cert = CertificateGenerator.GenerateRootCA(tenantId);
        _editingConfig.TeamsCertificateConfig.RootCertificatePfxBase64 = Convert.ToBase64String(cert.CertificatePfx);
        _editingConfig.TeamsCertificateConfig.RootCertificatePassword = cert.Password;
    }

    /// <summary>
    /// Returns a completed Task so it can serve as an async callback from the confirmation branch
    /// in Save.
    /// </summary>
    private Task Cancel()
    {
        if (Config == null) return Task.CompletedTask;
        _editingConfig = Config.DeepClone();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null-safe comparison: two null configs match, while a null and a non-null one differ
    /// whenever the other side has auto mode, a pfx or a password set.
    /// </summary>
    private static bool CertificateConfigsMatch(TeamsCertificateConfig? savedConfig, TeamsCertificateConfig? editingConfig)
    {
        return savedConfig?.AutoGenerateCertificates == editingConfig?.AutoGenerateCertificates &&
               savedConfig?.RootCertificatePfxBase64 == editingConfig?.RootCertificatePfxBase64 &&
               savedConfig?.RootCertificatePassword == editingConfig?.RootCertificatePassword;
    }

    /// <summary>
    /// Both the pfx and the password must be non-blank; one without the other counts as no root
    /// certificate.
    /// </summary>
    private static bool HasRootCertificate(TeamsCertificateConfig? teamsCertificateConfig)
    {
        return !string.IsNullOrWhiteSpace(teamsCertificateConfig?.RootCertificatePfxBase64) &&
               !string.IsNullOrWhiteSpace(teamsCertificateConfig.RootCertificatePassword);
    }

    /// <summary>
    /// For example, counts 2 and 1 give "2 device certificates and 1 lobby certificate", counts 0
    /// and 3 give "3 lobby certificates", and 0 and 0 give an empty string.
    /// </summary>
    private static string BuildCertificateDeletionWarning(int deviceCertificateCount, int lobbyCertificateCount)
    {
        var warnings = new List<string>();
        AddCertificateDeletionWarning(warnings, deviceCertificateCount, "device certificate");
        AddCertificateDeletionWarning(warnings, lobbyCertificateCount, "lobby certificate");

        return warnings.Count == 2
            ? $"{warnings[0]} and {warnings[1]}"
            : warnings.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Zero counts add nothing, and the plural "s" is added for every count except 1.
    /// </summary>
    private static void AddCertificateDeletionWarning(List<string> warnings, int count, string certificateType)
    {
        if (count == 0) return;
        warnings.Add($"{count} {certificateType}{(count == 1 ? string.Empty : "s")}");
    }
}
