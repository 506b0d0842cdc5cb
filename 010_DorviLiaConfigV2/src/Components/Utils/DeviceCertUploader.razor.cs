/*
 * Edits the Microsoft Teams certificate attached to one video system and holds every remote and
 * local write back until the host form saves. On initialization it loads any stored certificate
 * from the local repository and keeps a clone of it, plus its parsed cloud environment, as the
 * baseline. OnCertificateChanged, raised by the embedded uploader, sets pending delete, save and
 * update flags by comparing the new value with that baseline. OnSave, which receives the form's
 * CancelEventArgs, acts on those flags in order: delete first, then exactly one of save, update or
 * a URI/environment-only update. It cancels on the first failure and, only after full success,
 * makes the current certificate the new baseline.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.Certificates;
using DorviLia.Config.Library.Models.VideoSystems;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library.Log.ModernLog;
using ApiSaveRequest = DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4.DeviceCertSaveRequestV4;
using ApiUpdateRequest = DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4.DeviceCertUpdateRequestV4;
using ApiDeleteRequest = DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4.DeviceCertDeleteRequestV4;

namespace DorviLia.ConfigV2.Components.Utils;

/// <summary>
/// Component used for uploading a device certificate.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class DeviceCertUploader : ComponentBase
{
    /// <summary>
    /// Shared mutable model: this component writes CertificateId and Connected on it, so the host
    /// sees those changes.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public required VideoSystemVM VideoSystem { get; set; }

    /// <summary>
    /// The URI of the device containing the certificate.
    /// </summary>
    [Parameter]
    public string? OriginalUri { get; set; }

    /// <summary>
    /// Forwarded to the uploader and also invoked after every certificate change, so the host can
    /// mark the form dirty.
    /// </summary>
    [Parameter]
    public EventCallback OnFormFieldChanged { get; set; }

    /// <summary>
    /// Certificate currently shown in the uploader; null means none is loaded or the user removed
    /// it.
    /// </summary>
    private TeamsCertificateRow? _certificate;
    /// <summary>
    /// Baseline snapshot taken at load and after each successful save; OnCertificateChanged
    /// compares against it to decide whether an update is pending.
    /// </summary>
    private TeamsCertificateRow? _originalCertificate;
    private VeldelorMessageBox? _messageBox;
    /// <summary>
    /// Parsed environment of the baseline, compared by HasCertificateCloudEnvironmentChanged.
    /// </summary>
    private GraphEnvironment _originalCertificateCloudEnvironment;
    /// <summary>
    /// The three pending flags are set by OnCertificateChanged, read by OnSave and cleared by
    /// ResetPendingState.
    /// </summary>
    private bool _pendingDelete;
    private bool _pendingSave;
    private bool _pendingUpdate;

    /// <summary>
    /// Remote certificate id captured when the user removes a certificate, because CertificateId is
    /// cleared at that point; empty means there is nothing remote to delete.
    /// </summary>
    private string _certIdPendingDelete = string.Empty;
    /// <summary>
    /// Assigned in OnInitializedAsync; until then the ConnectApiClient property throws.
    /// </summary>
    private IConnectApiClient? _connectApiClient;

    /// <summary>
    /// ConnectApiClient to communicate with the cloud provisioning service.
    /// Available only after the component has been initialized.
    /// </summary>
    private IConnectApiClient ConnectApiClient => _connectApiClient ?? throw new InvalidOperationException("ConnectApiClient not initialized");

    [Inject]
    private ILogger<DeviceCertUploader> Logger { get; set; } = default!;

    [Inject]
    private IVideoSystemDeviceCertificatesRepo VideoSystemDeviceCertificatesRepo { get; set; } = default!;

    [Inject]
    private IConnectApiClientFactory ConnectApiClientFactory { get; set; } = default!;

    /// <summary>
    /// Indicates whether this device has a certificate configured.
    /// </summary>
    public bool HasCertificateConfigured => _certificate != null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-4");
        builder.OpenComponent<VeldelorMessageBox>(2);
        // _messageBox is only assigned once this render has run, which is why every use goes
        // through the null-conditional operator.
        builder.AddComponentReferenceCapture(3, value => _messageBox = (VeldelorMessageBox)value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n");
        builder.OpenComponent<TeamsCertificateUploader>(5);
        builder.AddComponentParameter(6, "Certificate", _certificate);
        // Uploader edits flow back through OnCertificateChanged rather than directly into
        // _certificate.
        builder.AddComponentParameter(7, "CertificateChanged", EventCallback.Factory.Create<TeamsCertificateRow?>(this, OnCertificateChanged));
        builder.AddComponentParameter(8, "OnFormFieldChanged", EventCallback.Factory.Create(this, OnFormFieldChanged));
        builder.AddComponentParameter(9, "InfoText", "Upload a certificate for this device to take the identity as.");
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        _connectApiClient = ConnectApiClientFactory.Create();

        // Without a UniqueId there is no repository key, so the component starts with no
        // certificate.
        if (!string.IsNullOrEmpty(VideoSystem.UniqueId))
        {
            try
            {
                // Restore existing device cert from local repo if present. This supports users who have previously added device certs and need to update/delete them afterwards.
                var cert = await VideoSystemDeviceCertificatesRepo.Get(VideoSystem.UniqueId);
                // A stored row with an empty Certificate is treated as no certificate at all.
                if (cert is not null && !string.IsNullOrEmpty(cert.Certificate))
                {
                    _certificate = cert;
                    // A separate copy, so the baseline keeps the loaded values even if the current
                    // row object is later replaced or changed.
                    _originalCertificate = CloneCertificate(cert);
                    _originalCertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(cert.CertificateCloudEnvironment);
                }
            }
            catch (Exception ex)
            {
                var errorMessage = $"Failed to fetch device certificate from db, {ex.Message}";
                Logger.JalviviaError(errorMessage);
                _messageBox?.ShowError(errorMessage, string.Empty, suppressLog: true);
            }

            await base.OnInitializedAsync();
        }
    }

    /// <summary>
    /// Occurs when the _save button is clicked. Uploads certificate if needed.
    /// </summary>
    public async Task OnSave(System.ComponentModel.CancelEventArgs args)
    {
        // Checked before any remote call, so a conflicting configuration changes nothing anywhere.
        if (VideoSystem.LobbyEnabled && HasCertificateConfigured)
        {
            _messageBox?.ShowError("A device can either have a Microsoft Teams certificate or Lobby Auto Admit enabled, not both. Remove the certificate before enabling Lobby Auto Admit, or disable Lobby Auto Admit before adding a certificate.", string.Empty, suppressLog: true);
            args.Cancel = true;
            return;
        }

        // Delete runs before save. Example: the user removes certificate "A" and uploads a new
        // one, giving _certIdPendingDelete = "A" and an empty CertificateId; OnSave deletes "A"
        // remotely, then saves the new certificate and stores its new id.
        if (_pendingDelete)
        {
            bool deleted = await DeleteCertificate();
            if (!deleted)
            {
                args.Cancel = true;
                return;
            }
        }

        // Save, update and the URI/environment-only update are mutually exclusive; at most one of
        // them runs per save.
        if (_pendingSave)
        {
            var saved = await TrySaveCert();
            if (!saved)
            {
                args.Cancel = true;
                return;
            }
        }
        else if (_pendingUpdate)
        {
            var updated = await UpdateDeviceCert();
            if (!updated)
            {
                args.Cancel = true;
                return;
            }
        }
        else if (!string.IsNullOrEmpty(VideoSystem.CertificateId) && (HasDeviceUriChanged() || HasCertificateCloudEnvironmentChanged()))
        {
            // Certificate but no changes besides the device URI or cloud environment, need to update the certificate.
            var updated = await UpdateDeviceCertUriOrCloudEnvironment();
            if (!updated)
            {
                args.Cancel = true;
                return;
            }
        }

        // Reached only when every step succeeded; after a failure the flags stay set, so the next
        // save retries the pending work.
        ResetPendingState();
    }

    private async Task OnCertificateChanged(TeamsCertificateRow? certificate)
    {
        // Three traced cases with stored CertificateId "X": removing gives delete only; picking a
        // different file gives update only; removing and then re-uploading gives delete plus save.
        _certificate = certificate;

        if (certificate is null)
        {
            _pendingDelete = true;
            _pendingSave = false;
            _pendingUpdate = false;
            // Example: CertificateId "X" becomes _certIdPendingDelete "X" and CertificateId "",
            // which later makes _pendingSave true if a new file is chosen.
            _certIdPendingDelete = VideoSystem.CertificateId;
            VideoSystem.CertificateId = string.Empty;
        }
        else
        {
            // New cert: has a stored CertificateId we are discarding -> delete the old one
            _pendingDelete = !string.IsNullOrEmpty(_certIdPendingDelete);

            // New cert was uploaded, thus there is no CertificateId yet -> save
            _pendingSave = string.IsNullOrEmpty(VideoSystem.CertificateId);

            // Existing cert, but user chose a new file during this session -> update
            _pendingUpdate = !_pendingSave && !CertificatesMatch(_originalCertificate, certificate);
        }

        // Trigger form is dirty and needs to be checked for changes on save
        VideoSystem.Connected = true;

        // Raised after all flags are updated, so the host sees the final pending state.
        await OnFormFieldChanged.InvokeAsync();
    }
    private async Task<bool> TrySaveCert()
    {
        try
        {
            // Nothing to save counts as success, so OnSave continues.
            if (_certificate is null)
            {
                return true;
            }

            // Remote upload happens only for an enabled system; a disabled one is saved locally
            // only and its CertificateId is left unchanged.
            if (VideoSystem.Enabled)
            {
                var response = await ConnectApiClient.DeviceCertSave(new ApiSaveRequest
                {
                    Certificate = _certificate.Certificate,
                    CertificatePassword = _certificate.CertificatePassword,
                    DeviceUri = VideoSystem.URI,
                    CertificateCloudEnvironment = _certificate.CertificateCloudEnvironment
                });

                // The returned id is what later update and delete calls use.
                VideoSystem.CertificateId = response.CertificateId;
            }

            // Written after the remote call, so a failed upload leaves the local row untouched.
            await SaveCertificateLocally(_certificate);
            _messageBox?.ShowSuccess("Certificate saved");
        }
        catch (Exception ex)
        {
            var errorMessage = $"Failed to save device certificate, {ex.Message}";
            Logger.JalviviaError(errorMessage);
            _messageBox?.ShowError(errorMessage, string.Empty, suppressLog: true);
            return false;
        }

        return true;
    }

    private async Task<bool> DeleteCertificate()
    {
        try
        {
            if (!string.IsNullOrEmpty(_certIdPendingDelete))
            {
                try
                {
                    // Only FileNotFoundException is tolerated; any other error skips local cleanup
                    // and the method returns false.
                    await ConnectApiClient.DeviceCertDelete(new ApiDeleteRequest { CertificateId = _certIdPendingDelete });
                }
                catch (FileNotFoundException)
                {
                    // Cert may have already been removed on the device, proceed with local cleanup
                }
            }

            // Cleared even when there was no remote id, so the model and repository end up without
            // a certificate either way.
            VideoSystem.CertificateId = string.Empty;
            _certIdPendingDelete = string.Empty;
            await VideoSystemDeviceCertificatesRepo.Delete(VideoSystem.UniqueId);
            _messageBox?.ShowSuccess("Certificate successfully deleted");
        }
        catch (Exception ex)
        {
            var errorMessage = $"Failed to delete device certificate, {ex.Message}";
            Logger.JalviviaError(errorMessage);
            _messageBox?.ShowError(errorMessage, string.Empty, suppressLog: true);
            return false;
        }

        return true;
    }

    private void ResetPendingState()
    {
        _pendingSave = false;
        _pendingDelete = false;
        _pendingUpdate = false;
        _certIdPendingDelete = string.Empty;
        // The baseline becomes the saved certificate, so saving again with no edits triggers no
        // update.
        _originalCertificate = CloneCertificate(_certificate);
        _originalCertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(_certificate?.CertificateCloudEnvironment);
    }

    private async Task<bool> UpdateDeviceCert()
    {
        try
        {
            // With no remote id or no certificate there is nothing to update, which counts as
            // success.
            if (string.IsNullOrEmpty(VideoSystem.CertificateId) || _certificate is null)
            {
                return true;
            }

            // Sends the full current certificate together with the present URI, so a URI change
            // made in the same save is included.
            await ConnectApiClient.DeviceCertUpdate(new ApiUpdateRequest
            {
                Certificate = _certificate.Certificate,
                CertificatePassword = _certificate.CertificatePassword,
                CertificateId = VideoSystem.CertificateId,
                DeviceUri = VideoSystem.URI,
                CertificateCloudEnvironment = _certificate.CertificateCloudEnvironment
            });

            await SaveCertificateLocally(_certificate);
            _messageBox?.ShowSuccess("Device certificate successfully updated");
        }
        catch (Exception ex)
        {
            var errorMessage = $"Failed to update device certificate, {ex.Message}";
            Logger.JalviviaError(errorMessage);
            _messageBox?.ShowError(errorMessage, string.Empty, suppressLog: true);
            return false;
        }

        return true;
    }

    private bool HasDeviceUriChanged()
    {
        return !string.Equals(OriginalUri?.Trim(), VideoSystem.URI?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private bool HasCertificateCloudEnvironmentChanged()
    {
        // Both sides go through the same parser, and a null current certificate is parsed from a
        // null value.
        return _originalCertificateCloudEnvironment != GraphEnvironmentParser.ParseOrDefault(_certificate?.CertificateCloudEnvironment);
    }

    private async Task<bool> UpdateDeviceCertUriOrCloudEnvironment()
    {
        try
        {
            if (string.IsNullOrEmpty(VideoSystem.CertificateId))
            {
                return true;
            }

            // This path has no newly uploaded file, so the stored certificate supplies the bytes
            // and password for the request.
            var cert = await VideoSystemDeviceCertificatesRepo.Get(VideoSystem.UniqueId);
            if (cert is null || string.IsNullOrEmpty(cert.Certificate))
            {
                return true;
            }

            await ConnectApiClient.DeviceCertUpdate(new ApiUpdateRequest
            {
                CertificateId = VideoSystem.CertificateId,
                DeviceUri = VideoSystem.URI,
                Certificate = cert.Certificate,
                CertificatePassword = cert.CertificatePassword,
                CertificateCloudEnvironment = _certificate?.CertificateCloudEnvironment ?? cert.CertificateCloudEnvironment
            });

            _messageBox?.ShowSuccess("Device certificate successfully updated");
        }
        catch (Exception ex)
        {
            var errorMessage = $"Failed to update device certificate after SIP address or cloud environment change, {ex.Message}";
            Logger.JalviviaError(errorMessage);
            _messageBox?.ShowError(errorMessage, string.Empty, suppressLog: true);
            return false;
        }

        return true;
    }

    private async Task SaveCertificateLocally(TeamsCertificateRow certificate)
    {
        // The row is keyed by VideoSystem.UniqueId, the same key OnInitializedAsync reads from.
        await VideoSystemDeviceCertificatesRepo.Save(new VideoSystemDeviceCertificateRow
        {
            VideoSystemId = VideoSystem.UniqueId,
            Certificate = certificate.Certificate,
            CertificatePassword = certificate.CertificatePassword,
            UserPrincipalName = certificate.UserPrincipalName,
            CertificateCloudEnvironment = certificate.CertificateCloudEnvironment
        });
    }

    /// <summary>
    /// Copies the same four fields that CertificatesMatch compares, so a fresh clone always matches
    /// its source.
    /// </summary>
    private static TeamsCertificateRow? CloneCertificate(TeamsCertificateRow? certificate)
    {
        return certificate is null ? null : new TeamsCertificateRow
        {
            Certificate = certificate.Certificate,
            CertificatePassword = certificate.CertificatePassword,
            UserPrincipalName = certificate.UserPrincipalName,
            CertificateCloudEnvironment = certificate.CertificateCloudEnvironment
        };
    }

    private static bool CertificatesMatch(TeamsCertificateRow? left, TeamsCertificateRow? right)
    {
        // Field-by-field comparison. A null row compares equal to a row whose four fields are all
        // null, because both sides of each comparison then yield null.
        return left?.Certificate == right?.Certificate
            && left?.CertificatePassword == right?.CertificatePassword
            && left?.UserPrincipalName == right?.UserPrincipalName
            && left?.CertificateCloudEnvironment == right?.CertificateCloudEnvironment;
    }
}
