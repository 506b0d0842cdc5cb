/*
 * Creates RSA certificates and returns each one as a password-protected PFX. It makes self-signed
 * root CAs, and client-authentication leaf certificates issued by a root that is passed back in as
 * PFX bytes plus password. Every PFX gets a fresh random password, so callers must keep each byte
 * array together with its own password.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DorviLia.Appliance.Core.Library.Certificates;

public class CertificateGenerator
{
    /// <summary>
    /// Ten characters drawn by a cryptographic random generator from 62 letters and digits.
    /// </summary>
    private string GeneratePassword()
    {
        return RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 10);
    }

    public GeneratedCertificate GenerateRootCA(string identifier)
    {
        using var rsa = RSA.Create(4096);

        var generator = new CertificateRequest(
            "CN=DorviLia Generated CA " + identifier,
            rsa,
            HashAlgorithmName.SHA384,
            RSASignaturePadding.Pkcs1);

        // Marks the certificate as a CA with no path length limit. The pathLengthConstraint value
        // is ignored because hasPathLengthConstraint is false.
        generator.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: true,
            hasPathLengthConstraint: false,
            pathLengthConstraint: 0,
            critical: true));

        generator.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign,
            critical: true));

        var subjectKeyIdentifier = new X509SubjectKeyIdentifierExtension(
            generator.PublicKey,
            critical: false);

        generator.CertificateExtensions.Add(subjectKeyIdentifier);

        // The authority key identifier is built from the same subject key identifier, because the
        // certificate signs itself.
        generator.CertificateExtensions.Add(
            X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(subjectKeyIdentifier));

        // Validity starts one day in the past, and notAfter is ten years after that start, so
        // about ten years less one day from now.
        var notBeforeUtc = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfterUtc = notBeforeUtc.AddYears(10);

        using var certificate = generator.CreateSelfSigned(notBeforeUtc, notAfterUtc);

        string password = GeneratePassword();
        byte[] rootPfx = certificate.Export(X509ContentType.Pfx, password);

        return new GeneratedCertificate
        {
            CertificatePfx = rootPfx,
            Password = password
        };
    }

    /// <summary>
    /// The root PFX must contain its private key, because Create signs the leaf with it. The leaf's
    /// notAfter, one year ahead, must not be later than the root's own notAfter, or Create throws.
    /// </summary>
    public GeneratedCertificate GenerateCertificate(byte[] rootCaPfxBytes, string rootCaPassword, string upn)
    {
        using var rootCa = X509CertificateLoader.LoadPkcs12(
            rootCaPfxBytes,
            rootCaPassword,
            X509KeyStorageFlags.DefaultKeySet);

        using var rsa = RSA.Create(2048);

        var req = new CertificateRequest(
            "CN=" + upn,   // Common Name can be whatever you want
            rsa,
            HashAlgorithmName.SHA384,
            RSASignaturePadding.Pkcs1);

        // ----- SAN with UPN -----
        var sanBuilder = new SubjectAlternativeNameBuilder();
        sanBuilder.AddUserPrincipalName(upn);

        req.CertificateExtensions.Add(sanBuilder.Build());

        // ----- EKU: Client Authentication Only -----
        req.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(
                new OidCollection
                {
                    // Client Authentication
                    new Oid("1.3.6.1.5.5.7.3.2")
                },
                critical: false));

        // ----- Key Usage: Digital Signature Only -----
        req.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature,
                critical: false));

        // ----- Subject Key Identifier -----
        req.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(
                req.PublicKey,
                critical: false));

        // ----- Authority Key Identifier from Root -----
        req.CertificateExtensions.Add(
            X509AuthorityKeyIdentifierExtension.CreateFromCertificate(
                rootCa,
                true,
                false));

        // ----- Secure random serial number -----
        byte[] serialBytes = RandomNumberGenerator.GetBytes(16);

        // Create returns the certificate without a private key, which is why the generated key is
        // attached in the next step.
        using var leafCert = req.Create(
            rootCa,
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(1),
            serialBytes);

        // Attach private key
        using X509Certificate2 leafWithKey = leafCert.CopyWithPrivateKey(rsa);

        // Reloading only the raw certificate bytes keeps the root's private key out of the
        // exported chain.
        using var rootCaPublic = X509CertificateLoader.LoadCertificate(rootCa.RawData);

        // ----- Export as PFX with chain -----
        var collection = new X509Certificate2Collection
        {
            leafWithKey,
            rootCaPublic
        };

        string password = GeneratePassword();

        byte[] pfx = collection.Export(X509ContentType.Pfx, password);

        return new GeneratedCertificate
        {
            CertificatePfx = pfx,
            Password = password
        };
    }
}
