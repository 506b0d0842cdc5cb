using System.Security.Cryptography.X509Certificates;

namespace DorviLia.Appliance.Core.Library;

/// <summary>
/// LeafCertificate is the copy that carries the private key. Intermediates never include the leaf.
/// </summary>
public class CertificateChain
{
    /// <summary>
    /// The leaf certificate
    /// </summary>
    public X509Certificate2 LeafCertificate { get; set; }

    /// <summary>
    /// Subsequent issuer certificates up to the root CA
    /// </summary>
    public List<X509Certificate2> IntermediateCertificates { get; set; } = [];
}
