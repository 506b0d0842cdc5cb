/*
 * Copies the Teams certificate settings: the auto-generate flag, plus a root certificate PFX in
 * Base64 and its password.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_TeamsCertificateConfig
    {
        public readonly bool AutoGenerateCertificates;
        public readonly string RootCertificatePfxBase64; 
        public readonly string RootCertificatePassword;

        public Hash_TeamsCertificateConfig(TeamsCertificateConfig obj)
        {
            AutoGenerateCertificates = default;
            RootCertificatePfxBase64 = default; 
            RootCertificatePassword = default;
            if (obj == null)
                return;
            
                AutoGenerateCertificates = obj.AutoGenerateCertificates;
                // The Base64 text is stored as is, neither decoded nor validated, so any string
                // passes through; null becomes empty.
                RootCertificatePfxBase64 = obj.RootCertificatePfxBase64 ?? string.Empty;
                RootCertificatePassword = obj.RootCertificatePassword ?? string.Empty;
        }
        
    }
}
