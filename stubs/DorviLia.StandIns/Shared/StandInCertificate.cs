// The TLS certificate of a stand-in: self-signed for localhost and 127.0.0.1, made at start, its PEM written to the
// folder given by --cert-dir so that callers can trust it (SSL_CERT_DIR=/etc/ssl/certs:<folder>).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DorviLia.StandIns.Shared;

public static class StandInCertificate
{
    public static X509Certificate2 Create(string name, string? certDir)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=localhost, O=DorviLia {name} stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);

        if (!string.IsNullOrEmpty(certDir))
        {
            Directory.CreateDirectory(certDir);
            File.WriteAllText(Path.Combine(certDir, $"dorvilia-{name}-standin.pem"), certificate.ExportCertificatePem() + "\n");
        }

        return certificate;
    }
}
