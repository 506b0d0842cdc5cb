/*
 * Builds a CertificateChain from PEM text: certificate bodies are cut out and decoded, one is
 * chosen as the leaf, and the leaf is paired with a private key read from a second PEM string. The
 * key algorithm comes from the leaf's public key OID and the import format from the header text in
 * the key. Sections are found by splitting on dashes and taking the piece after a BEGIN token.
 * IsValidLeafCertificate separately checks a certificate for a private key and a current validity
 * period.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library;

public class PemCertificateLoader
{
    private readonly ILogger<PemCertificateLoader> _logger;
    
    public PemCertificateLoader(ILogger<PemCertificateLoader> logger)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// The passphrase is used only for keys under a "BEGIN ENCRYPTED PRIVATE KEY" header.
    /// </summary>
    public CertificateChain LoadPemCertificate(string cert, string key, string? passphrase = default)
    {
        if (string.IsNullOrEmpty(cert) || string.IsNullOrEmpty(key))
        {
            throw new ArgumentNullException();
        }
        
        var certificates = LoadCertificates(cert);
        
        var chain = new CertificateChain();
        X509Certificate2? leaf = null;
        // A single certificate becomes the leaf whatever its issuer.
        if (certificates.Count == 1)
        {
            leaf = certificates.First();
        }
        else
        {
            // For the order leaf, intermediate, root: the leaf's issuer matches the intermediate,
            // so it becomes the leaf; the intermediate matches the root but a leaf is already set;
            // the self-signed root matches itself. The last two go to IntermediateCertificates.
            foreach (var certificate in certificates)
            {
                // SingleOrDefault throws if two certificates carry the subject being looked up.
                var match = certificates.SingleOrDefault(x => x.Subject == certificate.Issuer);
                if (match != null && leaf == null)
                {
                    leaf = certificate;
                }
                else
                {
                    chain.IntermediateCertificates.Add(certificate);
                }
            }
        }
        
        // Reached when no certificate has its issuer in the list, for example two certificates
        // whose issuers are both missing.
        if (leaf == null)
        {
            throw new ArgumentException("Missing leaf certificate");
        }
        
        var privateKey = LoadPrivateKey(key, leaf, passphrase);
        // The chain holds the copy that carries the private key, not the certificate parsed from
        // the PEM text.
        chain.LeafCertificate = privateKey;
        
        return chain;
        
    }
    
    private List<X509Certificate2> LoadCertificates(string cert)
    {
        // Convert.FromBase64String skips whitespace, so the line breaks inside a PEM body are
        // fine.
        return GetSections(cert, "BEGIN CERTIFICATE")
            .Select(x => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(x))).ToList();
    }

    private X509Certificate2 LoadPrivateKey(string key, X509Certificate2 certificate, string? passphrase)
    {
        // Single throws if the key text holds more than one section of the first format found.
        var privateKeyBytes = Convert.FromBase64String(GetPrivateKeySections(key).Single());
        // EC keys report "ECC" and DSA keys report "DSA"; every other algorithm, RSA included,
        // takes the RSA path.
        if (certificate.PublicKey.Oid.FriendlyName == "ECC")
        {
            return LoadECDSAPrivateKey(key, privateKeyBytes, certificate, passphrase);
        }
        else if (certificate.PublicKey.Oid.FriendlyName == "DSA")
        {
            return LoadDSAPrivateKey(key, privateKeyBytes, certificate, passphrase);
        }
        else
        {
            return LoadRSAPrivateKey(key, privateKeyBytes, certificate, passphrase);
        }
    }
    
    private X509Certificate2 LoadRSAPrivateKey(string key, byte[] privateKeyBytes, X509Certificate2 certificate,
        string? passphrase)
    {
        using (var rsa = RSA.Create())
        {
            // "BEGIN RSA PRIVATE KEY" is PKCS#1, the encrypted header is password-protected
            // PKCS#8, and anything else is read as unencrypted PKCS#8.
            if (key.Contains("BEGIN RSA PRIVATE KEY"))
            {
                rsa.ImportRSAPrivateKey(privateKeyBytes, out _);
            }
            else if (key.Contains("BEGIN ENCRYPTED PRIVATE KEY"))
            {
                rsa.ImportEncryptedPkcs8PrivateKey(passphrase, privateKeyBytes, out _);
            }
            else
            {
                rsa.ImportPkcs8PrivateKey(privateKeyBytes, out _);
            }
            return certificate.CopyWithPrivateKey(rsa);
        }
    }
    
    private X509Certificate2 LoadECDSAPrivateKey(string key, byte[] privateKeyBytes, X509Certificate2 certificate,
        string? passphrase)
    {
        using (var rsa = ECDsa.Create())
        {
            // "BEGIN EC PRIVATE KEY" is the SEC1 EC form; the other two branches match the RSA
            // loader.
            if (key.Contains("BEGIN EC PRIVATE KEY"))
            {
                rsa.ImportECPrivateKey(privateKeyBytes, out _);
            }
            else if (key.Contains("BEGIN ENCRYPTED PRIVATE KEY"))
            {
                rsa.ImportEncryptedPkcs8PrivateKey(passphrase, privateKeyBytes, out _);
            }
            else
            {
                rsa.ImportPkcs8PrivateKey(privateKeyBytes, out _);
            }
            return certificate.CopyWithPrivateKey(rsa);
        }
    }
    
    private X509Certificate2 LoadDSAPrivateKey(string key, byte[] privateKeyBytes, X509Certificate2 certificate,
        string? passphrase)
    {
        using (var dsa = DSA.Create())
        {
            // Only the encrypted and the unencrypted PKCS#8 forms are handled for DSA.
            if (key.Contains("BEGIN ENCRYPTED PRIVATE KEY"))
            {
                dsa.ImportEncryptedPkcs8PrivateKey(passphrase, privateKeyBytes, out _);
            }
            else
            {
                dsa.ImportPkcs8PrivateKey(privateKeyBytes, out _);
            }
            return certificate.CopyWithPrivateKey(dsa);
        }
    }
    
    /// <summary>
    /// Gets the first key format supported
    /// </summary>
    private List<string> GetPrivateKeySections(string key)
    {
        // The first format that yields a section wins; tokens are compared whole, so "BEGIN
        // PRIVATE KEY" never matches inside "BEGIN RSA PRIVATE KEY".
        string[] keyFormats = ["BEGIN PRIVATE KEY", "BEGIN RSA PRIVATE KEY", "BEGIN ENCRYPTED PRIVATE KEY", "BEGIN DSA PRIVATE KEY", "BEGIN EC PRIVATE KEY"];
        foreach (var keyFormat in keyFormats)
        {
            try
            {
                return GetSections(key, keyFormat);
            }
            catch (Exception)
            {
                continue;
            }
        }
        throw new ArgumentException("Found neither of " + string.Join(", ", keyFormats));
    }
    
    private List<string> GetSections(string input, string startToken)
    {
        // "-----BEGIN CERTIFICATE-----\nMIIB..\n-----END CERTIFICATE-----" splits into "BEGIN
        // CERTIFICATE", "\nMIIB..\n", "END CERTIFICATE" and "\n"; standard base64 has no '-', so
        // each body stays in one piece.
        string[] pem = input.Split("-", StringSplitOptions.RemoveEmptyEntries);

        // We intentionally don't look for -END PRIVATE KEY token, since sometimes
        // certificate's author forget to remove other BEGIN PRIVATE KEY... sections,
        // so this will break .pem file value into incorrect bits.
        
        var result = new List<string>();
        // Stopping one short of the end keeps idx + 1 in range; a token that is the last piece has
        // no body and is ignored.
        for (var idx = 0; idx < pem.Length - 1; idx++)
        {
            // The piece between dashes must equal the token exactly, so a header with extra spaces
            // is not found.
            if (pem[idx] == startToken)
            {
                result.Add(pem[idx + 1]);
            }
        }
        if (!result.Any())
        {
            throw new ArgumentException("Missing " + startToken);
        }
        return result;
    }

    public bool IsValidLeafCertificate(X509Certificate2 certificate)
    {
        try
        {
            // Check if the certificate has a private key
            if (!certificate.HasPrivateKey)
                return false;

            // Check if the current time is within the certificate's validity period
            DateTime now = DateTime.UtcNow;
            // Both bounds are compared in UTC, so the local time zone does not shift the check.
            if (certificate.NotBefore.ToUniversalTime() > now ||
                certificate.NotAfter.ToUniversalTime() < now)
                return false;
        }
        catch (Exception e)
        {
            // Any exception while reading the certificate counts as invalid after being logged.
            _logger.JalviviaWarning("Certificate validation error " + e.Message);
            return false;
        }

        return true;
    }
}
