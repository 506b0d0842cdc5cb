using DorviLia.Appliance.Core.Library.Models.JobSystem;

namespace DorviLia.Appliance.Core.Library.Config.Models
{
    /// <summary>
    /// The web server certificate: PEM certificate, PEM private key, its passphrase and the result of
    /// the last verification.
    /// </summary>
    public class NginxCertificateViewModel
    {
        public string pemCertificate { get; set; }

        public string pemPrivateKey { get; set; }

        public string passPhrase { get; set; }

        public VerifyCertificateResult certResult { get; set; }
    }
}
