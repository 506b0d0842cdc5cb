/*
 * Input for a certificate check job: a PEM certificate, a PEM private key and a passphrase. The
 * StringLength limits count characters and apply only where DataAnnotations validation runs.
 */
using DorviLia.Validation;

namespace DorviLia.Appliance.Core.Library.Models.JobSystem
{
    public class VerifyCertificatePayload
    {
        // Max 32KB
        [System.ComponentModel.DataAnnotations.StringLength(32768)]
        public string? PemCertificate { get; set; }

        // Max 32KB
        [System.ComponentModel.DataAnnotations.StringLength(32768)]
        public string? PemPrivateKey { get; set; }

        [System.ComponentModel.DataAnnotations.StringLength(2048)]
        public string? Passphrase { get; set; }

    }
}
