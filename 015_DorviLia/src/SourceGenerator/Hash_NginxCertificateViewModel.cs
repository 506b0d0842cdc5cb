/*
 * Copies a certificate's PEM private key, PEM certificate and passphrase, and wraps its
 * verification result in a nested immutable value.
 */
using DorviLia.Appliance.Core.Library.Config.Models;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_NginxCertificateViewModel
    {
        public readonly string pemPrivateKey;
        public readonly string pemCertificate;
        public readonly string passPhrase;
        public readonly Hash_VerifyCertificateResult certResult;

        public Hash_NginxCertificateViewModel(NginxCertificateViewModel obj)
        {
            pemPrivateKey = default;
            pemCertificate = default; 
            passPhrase = default; 
            certResult = default;

            if (obj == null)
                return;
            
                pemPrivateKey = obj.pemPrivateKey ?? string.Empty;
                pemCertificate = obj.pemCertificate ?? string.Empty;
                passPhrase = obj.passPhrase ?? string.Empty;
                // Unlike the strings, certResult is not coalesced; it is passed, possibly null, to
                // the Hash_VerifyCertificateResult constructor, which runs whenever obj is
                // non-null.
                certResult = new Hash_VerifyCertificateResult(obj.certResult);
        }
    }
}
