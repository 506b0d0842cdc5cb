/*
 * Lets a user attach a Teams certificate to a settings row or remove it, keeping the view in step
 * with the TeamsCertificateRow the parent binds through Certificate and CertificateChanged. While
 * no certificate is loaded it shows a file picker, an optional password field, a cloud environment
 * dropdown and an add button; once one is loaded it shows the certificate details and a remove
 * button instead. A selected file goes from OnFileUpload into raw bytes, then AddCertificate
 * encodes it as Base64, loads it through CertificateLoader and sends a new row to the parent. A
 * signature string of the last row shown stops OnParametersSet from reloading, and so resetting,
 * the view when the parent passes back the same data.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using DorviLia.Config.Library.Models.Certificates;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Components.Utils
{
    [Authorize(Policy = "ConfigAccess")]
    public class TeamsCertificateUploader : ComponentBase
    {
        /// <summary>
        /// Allowed file extensions for the certificate
        /// </summary>
        private readonly List<string> _allowedExtensions = ["pem","pfx","p12"];

        /// <summary>
        /// Max sertificate file upload size
        /// </summary>
        const int _maxFileSize = 20 * 1024 * 1024;

        /// <summary>
        /// Message box
        /// </summary>
        private VeldelorMessageBox _messageBox = default!;

        /// <summary>
        /// Certificate password
        /// </summary>

        private string? _certPass;

        /// <summary>
        /// Loaded certificate
        /// </summary>

        private CertificateInfo? _cert;

        /// <summary>
        /// The uploaded certificate file as a byte array
        /// </summary>
        private byte[]? _certRaw;

        /// <summary>
        /// Cloud environment chosen for the certificate
        /// </summary>
        private GraphEnvironment _selectedCertificateCloudEnvironment;

        /// <summary>
        /// Signature of the certificate currently shown
        /// </summary>
        private string? _loadedCertificateSignature;

        [Inject] CertificateLoader CertificateLoader { get; set; } = null!;
        [Inject] ILogger<TeamsCertificateUploader> Logger { get; set; } = null!;

        [Parameter]
        public TeamsCertificateRow? Certificate { get; set; }

        [Parameter]
        public EventCallback<TeamsCertificateRow?> CertificateChanged { get; set; }

        /// <summary>
        /// Raised only when the cloud environment selection actually changes; adding or removing a
        /// certificate is reported through CertificateChanged instead.
        /// </summary>
        [Parameter]
        public EventCallback OnFormFieldChanged { get; set; }

        [Parameter]
        public string InfoText { get; set; } = null!;

        [Parameter]
        public string AddButtonText { get; set; } = null!;

        [Parameter]
        public string RemoveButtonText { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The form context is ignored and the template always renders BuildFormItems; the
            // empty FormButtons fragment leaves the form's button area blank.
            RenderFragment<FormItemsTemplateContext> formItems = _ => BuildFormItems;
            RenderFragment formButtons = _ => { };

            builder.OpenComponent<InfoBox>(0);
            builder.AddComponentParameter(1, "Expanded", false);
            builder.AddComponentParameter(2, "InfoText", InfoText);
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "mb-4");
            builder.OpenComponent<VeldelorMessageBox>(5);
            // The reference is captured only after this render, so code that runs earlier, such as
            // the first OnParametersSet, still sees _messageBox as null; every use goes through ?.
            // and then shows nothing.
            builder.AddComponentReferenceCapture(6, reference => _messageBox = (VeldelorMessageBox)reference);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<TelerikForm>(7);
            builder.AddComponentParameter(8, "Model", _certPass);
            builder.AddAttribute(9, "FormItemsTemplate", formItems);
            builder.AddAttribute(10, "FormButtons", formButtons);
            builder.CloseComponent();
        }

        private void BuildFormItems(RenderTreeBuilder builder)
        {
            // The two branches use distinct sequence numbers, 0 to 20 and 21 to 30, so the render
            // diff treats the upload controls and the details view as different frames when _cert
            // switches between null and a value.
            if (_cert is null)
            {
                // Copied into a long? so the value boxed for MaxFileSize has that type rather than
                // int; 20 * 1024 * 1024 is 20,971,520 bytes, the 20mb named in the size error.
                long? maxFileSize = _maxFileSize;
                Expression<Func<string?>> passwordExpression = () => _certPass;
                RenderFragment addButtonContent = buttonBuilder => buttonBuilder.AddContent(0, AddButtonText);

                builder.OpenComponent<TelerikFileSelect>(0);
                builder.AddComponentParameter(1, "Class", "mb-4");
                builder.AddComponentParameter(2, "AllowedExtensions", _allowedExtensions);
                builder.AddComponentParameter(3, "MaxFileSize", maxFileSize);
                // Selecting a file only reads its bytes; nothing is loaded or sent to the parent
                // until the add button is clicked.
                builder.AddComponentParameter(4, "OnSelect", EventCallback.Factory.Create<FileSelectEventArgs>(this, OnFileUpload));
                builder.AddComponentParameter(5, "Multiple", false);
                builder.CloseComponent();

                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "mb-4");
                builder.OpenComponent<VeldelorPasswordField>(8);
                builder.AddComponentParameter(9, "LabelText", "Certificate password(optional)");
                builder.AddComponentParameter(10, "Password", _certPass);
                builder.AddComponentParameter(11, "OnPasswordUpdate", new Action<string>(OnPasswordUpdate));
                builder.AddComponentParameter(12, "ValueExpression", passwordExpression);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenComponent<MicrosoftCloudEnvironmentDropdown>(13);
                builder.AddComponentParameter(14, "Value", _selectedCertificateCloudEnvironment);
                builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<GraphEnvironment>(this, OnCertificateCloudEnvironmentChanged));
                builder.CloseComponent();

                builder.OpenComponent<TelerikButton>(16);
                builder.AddComponentParameter(17, "Icon", SvgIcon.Plus);
                builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCertificate));
                builder.AddComponentParameter(19, "ThemeColor", "primary");
                builder.AddAttribute(20, "ChildContent", addButtonContent);
                builder.CloseComponent();
                return;
            }

            RenderFragment removeButtonContent = buttonBuilder => buttonBuilder.AddContent(0, RemoveButtonText);

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "mb-4");
            builder.OpenComponent<CertInfo>(23);
            builder.AddComponentParameter(24, "Certificate", _cert);
            builder.AddComponentParameter(25, "CloudEnvironment", _selectedCertificateCloudEnvironment);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<TelerikButton>(26);
            builder.AddComponentParameter(27, "Icon", SvgIcon.Trash);
            builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveCertificate));
            builder.AddComponentParameter(29, "ThemeColor", "error");
            builder.AddAttribute(30, "ChildContent", removeButtonContent);
            builder.CloseComponent();
        }

        protected override void OnParametersSet()
        {
            // Example: a row with Certificate "A", no password and environment "B" gives "A||B";
            // if the parent renders again with the same values the signatures match and the loaded
            // certificate, password and selection are kept instead of being reset.
            var signature = CreateCertificateSignature(Certificate);
            if (_loadedCertificateSignature == signature)
            {
                return;
            }

            LoadExistingCertificate(Certificate);
            _loadedCertificateSignature = signature;
        }

        private async Task OnFileUpload(FileSelectEventArgs args)
        {
            // Size is checked before extension, and either failure cancels the selection and
            // returns without touching _certRaw, so bytes from an earlier valid file stay in
            // place.
            foreach (FileSelectFileInfo file in args.Files)
            {
                if (file.InvalidMaxFileSize)
                {
                    _messageBox?.ShowError("The uploaded file is too big (Max: 20mb)", string.Empty, true);
                    args.IsCancelled = true;
                    return;
                }

                if (file.InvalidExtension)
                {
                    _messageBox?.ShowError($"The uploaded file does not have a valid extension (Valid Extension: {string.Join(", ", _allowedExtensions)})", string.Empty, true);
                    args.IsCancelled = true;
                    return;
                }

                // Reads the whole stream into a buffer of exactly its length; ReadExactlyAsync
                // throws if the stream ends early.
                _certRaw = new byte[file.Stream.Length];
                await file.Stream.ReadExactlyAsync(_certRaw, 0, _certRaw.Length);
            }
        }

        private async Task AddCertificate()
        {
            try
            {
                if (_certRaw is null)
                {
                    _messageBox?.ShowError("Choose a certificate file before adding it.", string.Empty, true);
                    return;
                }

                var certBase64 = Convert.ToBase64String(_certRaw);
                // The loader gets the password after EncryptionHelper.tryDecrypt, while the row
                // keeps _certPass as entered; an existing row is loaded with the same pairing.
                var password = EncryptionHelper.tryDecrypt(_certPass);
                // _cert is set before the row is sent, so the details view replaces the upload
                // controls on the next render; if loading throws, _cert stays null and the catch
                // shows the message.
                _cert = CertificateLoader.LoadAndValidatePkcs12Cert(certBase64, password);

                // CertificateCloudEnvironment keeps the enum name as text, which
                // LoadExistingCertificate later parses back with
                // GraphEnvironmentParser.ParseOrDefault.
                var certificateRow = new TeamsCertificateRow()
                {
                    Certificate = certBase64,
                    CertificatePassword = _certPass,
                    UserPrincipalName = _cert.UserPrincipalName,
                    CertificateCloudEnvironment = _selectedCertificateCloudEnvironment.ToString()
                };

                // Recording the signature before invoking CertificateChanged means that when the
                // parent passes this row back, OnParametersSet sees a match and keeps the freshly
                // loaded state.
                _loadedCertificateSignature = CreateCertificateSignature(certificateRow);
                await CertificateChanged.InvokeAsync(certificateRow);
            }
            catch (Exception ex)
            {
                var msg = $"Something went wrong when uploading the certificate, {ex.Message}";
                Logger.JalviviaError(msg);
                _messageBox?.ShowError(msg, string.Empty, true);
            }
        }

        private async Task RemoveCertificate()
        {
            // Clears all local state and the signature; when the parent then passes null back, its
            // signature is also null, so OnParametersSet does not reload.
            _cert = null;
            _certRaw = null;
            _certPass = string.Empty;
            _selectedCertificateCloudEnvironment = default;
            _loadedCertificateSignature = null;
            
            await CertificateChanged.InvokeAsync(null);
        }

        private void OnPasswordUpdate(string pass)
        {
            _certPass = pass;
        }

        private async Task OnCertificateCloudEnvironmentChanged(GraphEnvironment selectedValue)
        {
            if (_selectedCertificateCloudEnvironment == selectedValue)
            {
                return;
            }

            _selectedCertificateCloudEnvironment = selectedValue;
            await OnFormFieldChanged.InvokeAsync();
        }

        private void LoadExistingCertificate(TeamsCertificateRow? certificate)
        {
            // State is reset first, so a null or empty row, or one that fails to load, leaves the
            // upload controls showing with an empty password.
            _cert = null;
            _certRaw = null;
            _certPass = string.Empty;
            // Parsed even when there is no certificate, so a row holding only an environment still
            // preselects it in the dropdown.
            _selectedCertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(certificate?.CertificateCloudEnvironment);

            if (certificate is null || string.IsNullOrWhiteSpace(certificate.Certificate))
            {
                return;
            }

            try
            {
                _certPass = certificate.CertificatePassword ?? string.Empty;
                // Any exception from decryption or loading is caught below; _cert then stays null
                // while _certPass keeps the row's password.
                _cert = CertificateLoader.LoadAndValidatePkcs12Cert(certificate.Certificate, EncryptionHelper.tryDecrypt(_certPass));
            }
            catch (Exception ex)
            {
                var msg = $"Failed to load certificate, {ex.Message}";
                Logger.JalviviaError(msg);
                _messageBox?.ShowError(msg, string.Empty, true);
            }
        }

        private static string? CreateCertificateSignature(TeamsCertificateRow? certificate)
        {
            if (certificate is null)
            {
                return null;
            }

            // A null password and an empty one give the same signature, so switching between them
            // does not count as a change.
            return $"{certificate.Certificate}|{certificate.CertificatePassword}|{certificate.CertificateCloudEnvironment}";
        }
    }
}
