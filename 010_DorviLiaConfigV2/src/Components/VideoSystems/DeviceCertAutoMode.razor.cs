/*
 * Lets an operator attach a generated certificate to one video system, identified by a user
 * principal name and a Microsoft cloud environment, and keeps it in step between the local
 * certificate repository and the Connect API. On initialization it creates the API client. When
 * the video system has a unique id, it also loads any stored certificate and records the loaded
 * name and cloud as the baseline for change detection. The form shows either inputs for a name and
 * cloud, or the loaded certificate with a remove button; removing only marks a pending delete. The
 * public OnSave then deletes, generates or updates as the differences from the baseline require,
 * and cancels the save on any failure.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Certificates;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.Certificates;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Models.VideoSystems;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library.Log.ModernLog;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Text.Json;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.VideoSystems
{
    /// <summary>
    /// Only users who satisfy the ConfigAccess authorization policy can use this component; its
    /// markup is built by hand in BuildRenderTree.
    /// </summary>
    [Authorize(Policy = "ConfigAccess")]
    public class DeviceCertAutoMode : ComponentBase
    {
        [Inject]
        private CertificateLoader CertificateLoader { get; set; } = default!;

        [Inject]
        private CertificateGenerator CertificateGenerator { get; set; } = default!;

        [Inject] 
        private ILogger<DeviceCertAutoMode> Logger { get; set; } = default!;

        [Inject]
        private IVideoSystemDeviceCertificatesRepo VideoSystemDeviceCertificatesRepo { get; set; } = default!;

        [Inject]
        private IConnectApiClientFactory ConnectApiClientFactory { get; set; } = default!;

        /// <summary>
        /// The component writes back into this shared instance, setting Connected and
        /// CertificateId, so the parent sees those changes without a callback value.
        /// </summary>
        [Parameter, EditorRequired]
        public VideoSystemVM VideoSystem { get; set; } = default!;

        /// <summary>
        /// Supplies the root certificate PFX and password passed to CertificateGenerator; both must
        /// be non-blank when a certificate is generated, or generation fails.
        /// </summary>
        [Parameter, EditorRequired]
        public TeamsCertificateConfig TeamsCertificateConfig { get; set; } = default!;

        /// <summary>
        /// Baseline for HasDeviceUriChanged; unlike the name and cloud baselines, this component
        /// never updates it, so it stays whatever the parent passes in.
        /// </summary>
        [Parameter]
        public string? OriginalUri { get; set; }

        /// <summary>
        /// Raised after every form update and after the remove button marks a delete.
        /// </summary>
        [Parameter]
        public EventCallback OnFormFieldChanged { get; set; }

        /// <summary>
        /// Filled by reference capture during rendering, so it can be null before the first render;
        /// every use goes through the null-conditional operator.
        /// </summary>
        private VeldelorMessageBox? _messageBox;
        private DeviceCertAutoModeModel _model = new DeviceCertAutoModeModel();
        /// <summary>
        /// Baseline user principal name, set after loading and after each successful save or
        /// processed delete; the model value is compared against it.
        /// </summary>
        private string _originalUserPrincipalName = string.Empty;
        private CertificateInfo? _cert = null;
        private readonly IReadOnlyList<MicrosoftCloudEnvironmentOption> _certificateCloudEnvironments = MicrosoftCloudEnvironmentHelper.Options;
        /// <summary>
        /// Baseline cloud environment, kept on the same schedule as _originalUserPrincipalName.
        /// </summary>
        private GraphEnvironment _originalCertificateCloudEnvironment = default;
        /// <summary>
        /// Set by the remove button; the remote and local deletion only happens in OnSave.
        /// </summary>
        private bool _pendingDelete = false;
        /// <summary>
        /// Holds the id to delete, because SetPendingDelete clears VideoSystem.CertificateId before
        /// OnSave runs.
        /// </summary>
        private string _certIdPendingDelete = string.Empty;
        private IConnectApiClient? _connectApiClient;

        /// <summary>
        /// Throws until OnInitializedAsync has created the client.
        /// </summary>
        private IConnectApiClient ConnectApiClient =>
            _connectApiClient ?? throw new InvalidOperationException("ConnectApiClient not initialized");

        /// <summary>
        /// True for a loaded certificate or for any non-blank typed name; for example, no
        /// certificate and the name "abc" still count as configured for the lobby check in OnSave.
        /// </summary>
        public bool HasCertificateConfigured => _cert != null || !string.IsNullOrWhiteSpace(_model.UserPrincipalName);

        /// <summary>
        /// Sequence numbers are fixed per source position, as Blazor diffing expects; they restart
        /// at 0 inside each nested fragment.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<InfoBox>(0);
            builder.AddComponentParameter(1, "Expanded", false);
            builder.AddComponentParameter(2, "InfoText", "Generate a certificate for this device to take the identity as.");
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "mb-4");
            builder.OpenComponent<VeldelorMessageBox>(5);
            builder.AddComponentReferenceCapture(6, value => _messageBox = (VeldelorMessageBox)value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<TelerikForm>(7);
            builder.AddComponentParameter(8, "Model", _model);
            // Every edit in the form goes to OnAnyFieldChanged, which updates Connected and
            // notifies the parent.
            builder.AddComponentParameter(9, "OnUpdate", EventCallback.Factory.Create<FormUpdateEventArgs>(this, OnAnyFieldChanged));
            builder.AddComponentParameter(10, "FormValidation", (RenderFragment)(validation =>
            {
                validation.OpenComponent<DataAnnotationsValidator>(0);
                validation.CloseComponent();
            }));
            builder.AddComponentParameter(11, "FormItems", (RenderFragment)RenderFormItems);
            // The form renders no buttons of its own; saving goes through the public OnSave.
            builder.AddComponentParameter(12, "FormButtons", (RenderFragment)(buttons => { }));
            builder.CloseComponent();
        }

        private void RenderFormItems(RenderTreeBuilder builder)
        {
            // With no loaded certificate the user enters a name and cloud; once a certificate
            // exists, only its details and the remove button are shown.
            if (_cert == null)
            {
                builder.OpenComponent<FormItem>(0);
                builder.AddComponentParameter(1, "Id", "device-cert-user-principal-name");
                builder.AddComponentParameter(2, "LabelText", "User principal name:");
                builder.AddComponentParameter(3, "Field", nameof(DeviceCertAutoModeModel.UserPrincipalName));
                builder.CloseComponent();

                builder.OpenComponent<FormItem>(4);
                builder.AddComponentParameter(5, "Template", (RenderFragment)RenderCloudEnvironmentSelector);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<FormItem>(6);
            builder.AddComponentParameter(7, "Template", (RenderFragment)RenderCertificateInfo);
            builder.CloseComponent();
        }

        private void RenderCloudEnvironmentSelector(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mb-4");
            builder.AddMarkupContent(2, "<label for=\"device-cert-cloud-environment\" class=\"k-label k-form-label\">Microsoft cloud type:</label>");
            builder.OpenComponent<TelerikDropDownList<MicrosoftCloudEnvironmentOption, GraphEnvironment>>(3);
            builder.AddComponentParameter(4, "Id", "device-cert-cloud-environment");
            builder.AddComponentParameter(5, "Data", (IEnumerable<MicrosoftCloudEnvironmentOption>)_certificateCloudEnvironments);
            builder.AddComponentParameter(6, "ValueField", "Value");
            builder.AddComponentParameter(7, "TextField", "Text");
            builder.AddComponentParameter(8, "Value", _model.CertificateCloudEnvironment);
            // The dropdown writes straight into the model; ValueExpression lets the form identify
            // the bound field.
            builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<GraphEnvironment>(this, value => _model.CertificateCloudEnvironment = value));
            builder.AddComponentParameter(10, "ValueExpression", (Expression<Func<GraphEnvironment>>)(() => _model.CertificateCloudEnvironment));
            builder.AddComponentParameter(11, "DropDownListSettings", (RenderFragment)(settings =>
            {
                settings.OpenComponent<DropDownListPopupSettings>(0);
                settings.AddComponentParameter(1, "Height", "auto");
                settings.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void RenderCertificateInfo(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mb-4");
            builder.OpenComponent<CertInfo>(2);
            builder.AddComponentParameter(3, "Certificate", _cert);
            builder.AddComponentParameter(4, "CloudEnvironment", (GraphEnvironment?)_model.CertificateCloudEnvironment);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<TelerikButton>(5);
            builder.AddComponentParameter(6, "Icon", SvgIcon.Trash);
            // Clicking only stages the removal through SetPendingDelete; nothing is deleted until
            // OnSave.
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetPendingDelete));
            builder.AddComponentParameter(8, "ThemeColor", "error");
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Remove certificate")));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // Created before anything else, so later calls through ConnectApiClient do not throw.
            _connectApiClient = ConnectApiClientFactory.Create();

            // Without a unique id nothing is loaded and the baselines keep their empty and default
            // values.
            if (!string.IsNullOrEmpty(VideoSystem.UniqueId))
            {
                try
                {
                    _messageBox?.ShowLoading("Loading certificate");
                    var cert = await VideoSystemDeviceCertificatesRepo.Get(VideoSystem.UniqueId);
                    // A row without certificate text leaves the model empty, so the form shows the
                    // input fields.
                    if (cert != null && !string.IsNullOrEmpty(cert.Certificate))
                    {
                        _model.UserPrincipalName = cert.UserPrincipalName ?? string.Empty;
                        // The stored password is decrypted before loading; SaveCertificateLocally
                        // stores it with tryEncrypt.
                        _cert = CertificateLoader.LoadAndValidatePkcs12Cert(cert.Certificate, cert.CertificatePassword.tryDecrypt());
                        _model.CertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(cert.CertificateCloudEnvironment);
                    }
                }
                catch (Exception ex)
                {
                    // A load failure is logged and shown, but the baselines below are still taken
                    // from whatever the model holds.
                    var errorMsg = $"Failed to fetch device certificate from db, {ex.Message}";
                    Logger.JalviviaError(errorMsg);
                    _messageBox?.ShowError(errorMsg, "", true);
                }

                // The baselines match the loaded values, so a fresh load reports no changes.
                _originalUserPrincipalName = _model.UserPrincipalName;
                _originalCertificateCloudEnvironment = _model.CertificateCloudEnvironment;
                await base.OnInitializedAsync();
            }
        }

        private async Task OnAnyFieldChanged(FormUpdateEventArgs args)
        {
            // Connected becomes true only when the name or cloud differs from the baseline; a
            // changed URI does not affect it here.
            var connected = HasUserPrincipalNameChanged() || HasCertificateCloudEnvironmentChanged();
            VideoSystem.Connected = connected;

            await OnFormFieldChanged.InvokeAsync();
        }

        /// <summary>
        /// Runs the checks in order: lobby conflict, model validation, pending delete, whether a
        /// save is needed, URI presence, then generate or update. Any failure sets args.Cancel and
        /// leaves the baselines unchanged.
        /// </summary>
        public async Task OnSave(CancelEventArgs args)
        {
            // A certificate, or even a typed name, cannot coexist with Lobby Auto Admit.
            if (VideoSystem.LobbyEnabled && HasCertificateConfigured)
            {
                _messageBox?.ShowError(
                    "A device can either have a Microsoft Teams certificate or Lobby Auto Admit enabled, not both. Remove the certificate before enabling Lobby Auto Admit, or disable Lobby Auto Admit before adding a certificate.",
                    "", true);
                args.Cancel = true;
                return;
            }

            if (!_model.ValidateUsingDataAnnotations())
            {
                args.Cancel = true;
                return;
            }

            // The delete runs before any generation. Example: the user removes a certificate and
            // types "xyz". The delete clears CertificateId, and the reset moves the baseline to
            // "xyz". NeedsCertificateSave then sees an empty id and a non-blank name, and the
            // empty id below sends it to GenerateAndSaveCertificate.
            if (_pendingDelete)
            {
                var deleted = await DeleteCertificate();
                if (!deleted)
                {
                    args.Cancel = true;
                    return;
                }

                ResetPendingDeleteState();
            }

            // Nothing changed, or no name was entered for a device without a certificate, so the
            // save proceeds without certificate work.
            if (!NeedsCertificateSave())
            {
                return;
            }

            // The device URI is sent with every remote save or update, so it is required before
            // either happens.
            if (string.IsNullOrEmpty(VideoSystem.URI))
            {
                _messageBox?.ShowError("SIP Address is required to generate a certificate", "", true);
                args.Cancel = true;
                return;
            }

            // A changed name needs a new certificate, and so does a device without a certificate
            // id. A changed URI or cloud alone reuses the stored certificate.
            if (HasUserPrincipalNameChanged() || string.IsNullOrEmpty(VideoSystem.CertificateId))
            {
                var certGenerated = await GenerateAndSaveCertificate();
                if (!certGenerated)
                {
                    args.Cancel = true;
                    return;
                }
            }
            else if (HasDeviceUriChanged() || HasCertificateCloudEnvironmentChanged())
            {
                var loadAndUpload = await UpdateDeviceCertUriOrCloudEnvironment();
                if (!loadAndUpload)
                {
                    args.Cancel = true;
                    return;
                }
            }

            // The baselines advance only after the certificate work has succeeded, so a cancelled
            // save still reports the same changes next time.
            _originalUserPrincipalName = _model.UserPrincipalName;
            _originalCertificateCloudEnvironment = _model.CertificateCloudEnvironment;
        }

        /// <summary>
        /// Clears the loaded certificate so the form switches back to the input fields. It also
        /// moves the id into _certIdPendingDelete and marks the system Connected.
        /// </summary>
        private async Task SetPendingDelete()
        {
            _pendingDelete = true;
            _cert = null;
            _model.UserPrincipalName = string.Empty;
            _certIdPendingDelete = VideoSystem.CertificateId;
            VideoSystem.CertificateId = string.Empty;
            VideoSystem.Connected = true;
            await OnFormFieldChanged.InvokeAsync();
        }

        /// <summary>
        /// Example: with no certificate id, the name "  " returns false and "abc" returns true.
        /// With an id, the result depends only on the name, URI and cloud comparisons.
        /// </summary>
        private bool NeedsCertificateSave()
        {
            if (string.IsNullOrEmpty(VideoSystem.CertificateId))
            {
                return !string.IsNullOrWhiteSpace(_model.UserPrincipalName);
            }

            return HasUserPrincipalNameChanged()
                || HasDeviceUriChanged()
                || HasCertificateCloudEnvironmentChanged();
        }

        /// <summary>
        /// Generates from the root certificate and the trimmed name, then saves remotely before
        /// saving locally and reloads the result for display. Any exception, including a missing
        /// root, returns false after logging and showing the error.
        /// </summary>
        private async Task<bool> GenerateAndSaveCertificate()
        {
            try
            {
                _messageBox?.ShowLoading("Generating certificate");

                // Throws when the root certificate is not configured; the catch below turns that
                // into a false result.
                var rootCert = GetRootCertificate();

                var generatedCert = CertificateGenerator.GenerateCertificate(
                    rootCert.CertificatePfx,
                    rootCert.Password,
                    _model.UserPrincipalName.Trim());

                // The same Base64 text and password go to the API, to the local repository and to
                // the loader, so all three hold one certificate.
                var certBase64 = Convert.ToBase64String(generatedCert.CertificatePfx);

                // An empty id means a first remote save, which returns a new id; otherwise the
                // existing remote certificate is replaced.
                if (string.IsNullOrEmpty(VideoSystem.CertificateId))
                {
                    await SaveDeviceCert(certBase64, generatedCert.Password);
                }
                else
                {
                    await UpdateDeviceCert(certBase64, generatedCert.Password);
                }

                await SaveCertificateLocally(certBase64, generatedCert.Password);
                // Reloading sets _cert, so the form switches to the certificate details view.
                _cert = CertificateLoader.LoadAndValidatePkcs12Cert(certBase64, generatedCert.Password);

                _messageBox?.ShowSuccess("Certificate saved");

                return true;
            }
            catch (Exception ex)
            {
                var errorMsg = $"Failed to generate certificate, {ex.Message}";
                Logger.JalviviaError(errorMsg);
                _messageBox?.ShowError(errorMsg, "", true);
                return false;
            }
        }

        /// <summary>
        /// The PFX text is decrypted before Base64 decoding; a value that is not valid Base64
        /// throws a FormatException inside the caller's try.
        /// </summary>
        private GeneratedCertificate GetRootCertificate()
        {
            if (string.IsNullOrWhiteSpace(TeamsCertificateConfig?.RootCertificatePfxBase64) ||
                string.IsNullOrWhiteSpace(TeamsCertificateConfig.RootCertificatePassword))
            {
                throw new Exception("Root certificate does not exist");
            }

            return new GeneratedCertificate
            {
                CertificatePfx = Convert.FromBase64String(TeamsCertificateConfig.RootCertificatePfxBase64.tryDecrypt()),
                Password = TeamsCertificateConfig.RootCertificatePassword.tryDecrypt()
            };
        }

        private async Task SaveDeviceCert(string certBase64, string certPassword)
        {
            // For a disabled device no remote save is made and CertificateId stays empty, but the
            // caller still saves the certificate locally.
            if (!VideoSystem.Enabled)
            {
                return;
            }

            var saveResponse = await ConnectApiClient.DeviceCertSave(new DeviceCertSaveRequestV4
            {
                Certificate = certBase64,
                CertificatePassword = certPassword,
                DeviceUri = VideoSystem.URI,
                CertificateCloudEnvironment = _model.CertificateCloudEnvironment.ToString()
            });
            // Storing the returned id makes later saves take the update path instead of creating a
            // new certificate.
            VideoSystem.CertificateId = saveResponse.CertificateId;
        }

        private async Task UpdateDeviceCert(string certBase64, string certPassword)
        {
            if (string.IsNullOrEmpty(VideoSystem.CertificateId))
            {
                return;
            }

            await ConnectApiClient.DeviceCertUpdate(new DeviceCertUpdateRequestV4
            {
                Certificate = certBase64,
                CertificatePassword = certPassword,
                CertificateId = VideoSystem.CertificateId,
                DeviceUri = VideoSystem.URI,
                CertificateCloudEnvironment = _model.CertificateCloudEnvironment.ToString()
            });
        }

        /// <summary>
        /// Resends the certificate already stored in the repository with the current URI and cloud.
        /// It returns true when there is no id or no stored certificate, so OnSave is not cancelled
        /// in those cases.
        /// </summary>
        private async Task<bool> UpdateDeviceCertUriOrCloudEnvironment()
        {
            if (string.IsNullOrEmpty(VideoSystem.CertificateId))
            {
                return true;
            }

            try
            {
                // The stored row is read fresh because a URI or cloud change does not generate a
                // new certificate.
                var cert = await VideoSystemDeviceCertificatesRepo.Get(VideoSystem.UniqueId);
                if (cert == null || string.IsNullOrEmpty(cert.Certificate))
                {
                    return true;
                }

                _messageBox?.ShowLoading("Updating device certificate");

                await ConnectApiClient.DeviceCertUpdate(new DeviceCertUpdateRequestV4
                {
                    CertificateId = VideoSystem.CertificateId,
                    DeviceUri = VideoSystem.URI,
                    Certificate = cert.Certificate,
                    CertificatePassword = cert.CertificatePassword,
                    CertificateCloudEnvironment = _model.CertificateCloudEnvironment.ToString()
                });

                _messageBox?.ShowSuccess("Device certificate successfully updated");

                return true;
            }
            catch (Exception ex)
            {
                var errorMsg = $"Failed to update device certificate after SIP address change, {ex.Message}";
                Logger.JalviviaError(errorMsg);
                _messageBox?.ShowError(errorMsg, "", true);
                return false;
            }
        }

        /// <summary>
        /// Removes the remote certificate and then the local row; it returns false on any exception
        /// except a remote FileNotFoundException.
        /// </summary>
        private async Task<bool> DeleteCertificate()
        {
            try
            {
                _messageBox?.ShowLoading("Deleting certificate");

                // Only delete the certificate in the SSM if DeviceCertDelete is successful
                // Or if the certificate does not exist in the SSM
                try
                {
                    if (!string.IsNullOrEmpty(_certIdPendingDelete))
                    {
                        await ConnectApiClient.DeviceCertDelete(new DeviceCertDeleteRequestV4
                        {
                            CertificateId = _certIdPendingDelete
                        });
                    }
                }
                catch (FileNotFoundException) { }

                // Both ids are cleared before the local delete, so they stay empty even if the
                // repository call then fails.
                VideoSystem.CertificateId = string.Empty;
                _certIdPendingDelete = string.Empty;
                await VideoSystemDeviceCertificatesRepo.Delete(VideoSystem.UniqueId);

                _messageBox?.ShowSuccess("Certificate successfully deleted");
                return true;
            }
            catch (Exception ex)
            {
                var errorMsg = $"Failed to delete cert, {ex.Message}";
                Logger.JalviviaError(errorMsg);
                _messageBox?.ShowError(errorMsg, "", true);
                return false;
            }
        }

        /// <summary>
        /// Stores the password through tryEncrypt and the name trimmed, matching what the loading
        /// code reads back.
        /// </summary>
        private async Task SaveCertificateLocally(string certBase64, string certPassword)
        {
            await VideoSystemDeviceCertificatesRepo.Save(new VideoSystemDeviceCertificateRow()
            {
                VideoSystemId = VideoSystem.UniqueId,
                Certificate = certBase64,
                CertificatePassword = certPassword.tryEncrypt(),
                UserPrincipalName = _model.UserPrincipalName.Trim(),
                CertificateCloudEnvironment = _model.CertificateCloudEnvironment.ToString()
            });
        }

        /// <summary>
        /// Trimmed and case-insensitive, so "ABC " and "abc" count as unchanged; a null value
        /// differs from an empty one.
        /// </summary>
        private bool HasUserPrincipalNameChanged()
        {
            return !string.Equals(
                _originalUserPrincipalName?.Trim(),
                _model.UserPrincipalName?.Trim(),
                StringComparison.OrdinalIgnoreCase
            );
        }

        /// <summary>
        /// After a delete, the baselines move to the current model so the following checks compare
        /// against the state after removal.
        /// </summary>
        private void ResetPendingDeleteState()
        {
            _pendingDelete = false;
            _certIdPendingDelete = string.Empty;
            _originalUserPrincipalName = _model.UserPrincipalName;
            _originalCertificateCloudEnvironment = _model.CertificateCloudEnvironment;
        }

        /// <summary>
        /// Uses the same trimmed, case-insensitive comparison as the name, against the OriginalUri
        /// supplied by the parent.
        /// </summary>
        private bool HasDeviceUriChanged()
        {
            return !string.Equals(
                OriginalUri?.Trim(),
                VideoSystem.URI?.Trim(),
                StringComparison.OrdinalIgnoreCase
            );
        }

        /// <summary>
        /// Plain enum comparison against the baseline taken at load or at the last successful save.
        /// </summary>
        private bool HasCertificateCloudEnvironmentChanged()
        {
            return _originalCertificateCloudEnvironment != _model.CertificateCloudEnvironment;
        }
    }
}
