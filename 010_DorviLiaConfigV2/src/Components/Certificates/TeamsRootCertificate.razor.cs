/*
 * Displays and manages the Teams root certificate held in a TeamsCertificateConfig. Each time
 * parameters are set, a stored PFX and password that are both non-blank are loaded through
 * CertificateLoader into _rootCert. Generating a certificate is left to the parent through
 * OnGenerateRootCertificate. Downloading decodes the stored PFX, exports only the public
 * certificate as PEM and passes it to a JavaScript download function. Failures in either action
 * are logged and shown in the message box, not rethrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Certificates;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Utils;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using DorviLia.BlazorComponentLibrary.Components;
#pragma warning disable CS8618

namespace DorviLia.ConfigV2.Components.Certificates;

[Authorize(Policy = "ConfigAccess")]
public partial class TeamsRootCertificate : ComponentBase
{
    [Inject] private CertificateLoader _certificateLoader { get; set; }
    [Inject] private ILogger<TeamsRootCertificate> _logger { get; set; }
    [Inject] private IJSRuntime Js { get; set; }
    private VeldelorMessageBox _messageBox;
    [Parameter, EditorRequired]
    public required TeamsCertificateConfig TeamsCertificateConfig { get; set; }

    /// <summary>
    /// Invoked when the user asks to generate a new root certificate.
    /// </summary>
    [Parameter]
    public EventCallback OnGenerateRootCertificate { get; set; }

    private CertificateInfo _rootCert;

    /// <summary>
    /// Both the PFX and its password must be non-blank, so a missing password alone hides the
    /// certificate and skips loading.
    /// </summary>
    private bool HasRootCertificate =>
        !string.IsNullOrWhiteSpace(TeamsCertificateConfig?.RootCertificatePfxBase64) &&
        !string.IsNullOrWhiteSpace(TeamsCertificateConfig.RootCertificatePassword);

    protected override void OnParametersSet()
    {
        if (HasRootCertificate)
        {
            // _rootCert is only assigned here, so if the certificate is later removed from the
            // config, the previously loaded value stays.
            _rootCert = _certificateLoader.LoadPkcs12Cert(EncryptionHelper.tryDecrypt(TeamsCertificateConfig.RootCertificatePfxBase64), EncryptionHelper.tryDecrypt(TeamsCertificateConfig.RootCertificatePassword));
        }
    }

    private async Task GenerateRootCertificate()
    {
        try
        {
            // Exceptions from the parent's handler surface here and are reported to the user.
            await OnGenerateRootCertificate.InvokeAsync();
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to generate certificate. " + ex.Message);
            // When _messageBox is null, the error is only logged.
            _messageBox?.ShowError("Failed to generate certificate. " + ex.Message, "");
        }
    }
    
    private async Task DownloadRootCertificate()
    {
        X509Certificate2? rootCertificate = null;

        try
        {
            if (string.IsNullOrEmpty(TeamsCertificateConfig?.RootCertificatePfxBase64))
                throw new Exception("Root certificate does not exist");
                    
            var cert = new GeneratedCertificate
            {
                CertificatePfx = Convert.FromBase64String(EncryptionHelper.tryDecrypt(TeamsCertificateConfig.RootCertificatePfxBase64)),
                Password = EncryptionHelper.tryDecrypt(TeamsCertificateConfig.RootCertificatePassword)
            };
                
            rootCertificate = X509CertificateLoader.LoadPkcs12(cert.CertificatePfx, cert.Password, X509KeyStorageFlags.DefaultKeySet);
                    
            // Secure the root cert file. Anyone with the cert can make up SSL certs for any web site
            var exportedCert = rootCertificate.ExportCertificatePem();
            // The PEM text goes to downloadFileFromBytes as Base64 of its UTF-8 bytes.
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(exportedCert));
            
            await Js.InvokeVoidAsync("downloadFileFromBytes", "teams-root-certificate.pem", "text/plain", base64);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Failed to download certificate. " + ex.Message);
            _messageBox?.ShowError("Failed to download certificate. " + ex.Message, "");
        }
        finally
        {
            // Disposing in finally releases the loaded certificate both on success and on any
            // failure after loading.
            rootCertificate?.Dispose();
        }
    }
}
