/*
 * Parses a base64 PKCS#12 blob into a certificate collection and reports on the single certificate
 * that holds a private key, checking its chain first when asked. Both public load methods and
 * ValidatePkcs12Cert go through LoadAndValidate, and a failed check throws ArgumentException
 * before any info is built. The check requires at least two certificates, exactly one private key,
 * a chain that builds with only the bundled certificates as trust anchors, and a UPN in the
 * subject alternative name. Info extraction then follows issuer names upward from the leaf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DorviLia.Appliance.Core.Library.Connect.Certificates
{
    public class CertificateLoader
{
    /// <summary>
    /// Loads the certificate and validates the certificate chain
    /// </summary>
    /// <param name="certBase64">Certificate as base64 string</param>
    /// <param name="certPassword">Certificate password</param>
    /// <returns>CertificateInfo</returns>
    /// <exception cref="ArgumentException">Thrown when certificate is invalid</exception>
    public CertificateInfo LoadAndValidatePkcs12Cert(string certBase64, string certPassword)
    {
        return this.LoadAndValidate(certBase64, certPassword, true);
    }

    /// <summary>
    /// Loads the certificate without validation
    /// </summary>
    /// <param name="certBase64">Certificate as base64 string</param>
    /// <param name="certPassword">Certificate password</param>
    /// <returns>CertificateInfo</returns>
    /// <exception cref="ArgumentException">Thrown when certificate is invalid</exception>
    public CertificateInfo LoadPkcs12Cert(string certBase64, string certPassword)
    {
        return this.LoadAndValidate(certBase64, certPassword, false);
    }

    /// <summary>
    /// Validates the certificate chain
    /// </summary>
    /// <param name="certBase64">Certificate as base64 string</param>
    /// <param name="certPassword">Certificate password</param>
    /// <exception cref="ArgumentException">Thrown when certificate is invalid</exception>
    public void ValidatePkcs12Cert(string certBase64, string certPassword)
    {
        this.LoadAndValidatePkcs12Cert(certBase64, certPassword);
    }

    private CertificateInfo LoadAndValidate(string certBase64, string certPassword, bool validate)
    {
        // Malformed base64 or a wrong password raise the platform's own exceptions, not
        // ArgumentException. EphemeralKeySet keeps private keys in memory instead of persisting
        // them to a key store.
        X509Certificate2Collection certificates = X509CertificateLoader.LoadPkcs12Collection(Convert.FromBase64String(certBase64), certPassword, X509KeyStorageFlags.EphemeralKeySet);

        if (validate)
        {
            this.ValidateCert(certificates);
        }

        return this.GetCertificateInfo(certificates);
    }

    private CertificateInfo GetCertificateInfo(X509Certificate2Collection certificates)
    {
        // On the unvalidated path, a bundle with two or more private keys makes SingleOrDefault
        // throw InvalidOperationException, and a bundle with none ends here with
        // ArgumentException.
        X509Certificate2 leaf = this.GetCertificateWithPrivateKey(certificates)
                                ?? throw new ArgumentException("Certificate file must contain private key for the certificate");

        List<CertificateInfo.CertificateChainInfo> chainInfo = new();

        // Walk from leaf to root
        var currentCert = leaf;

        // The walk stops at a self-signed certificate or at an issuer missing from the bundle. For
        // example, leaf to Intermediate to Root (self-signed) yields [Intermediate, Root], and the
        // leaf itself is not in the list.
        while (currentCert.Issuer != currentCert.Subject)
        {
            // Issuers are matched by exact distinguished-name string, and the first match wins.
            X509Certificate2 issuer = certificates.FirstOrDefault(x => x.Subject == currentCert.Issuer);

            if (issuer == null)
            {
                // Incomplete chain, issuer not in provided certs
                break;
            }

            chainInfo.Add(new CertificateInfo.CertificateChainInfo
            {
                Subject = issuer.Subject,
                Issuer = issuer.Issuer
            });

            currentCert = issuer;
        }

        return new CertificateInfo
        {
            Subject = leaf.Subject,
            UserPrincipalName = leaf.SubjectAlternativeNameUpn(),
            Issuer = leaf.Issuer,
            ValidFrom = leaf.NotBefore.ToUniversalTime(),
            ValidTo = leaf.NotAfter.ToUniversalTime(),
            CertificateChain = chainInfo
        };
    }

    private void ValidateCert(X509Certificate2Collection certificates)
    {
        // A lone leaf certificate is rejected even if it would otherwise verify.
        if (certificates.Count < 2)
        {
            throw new ArgumentException("Certificate file must contain full certificate chain");
        }

        if (certificates.Count(x => x.HasPrivateKey) != 1)
        {
            throw new ArgumentException("Certificate file must contain private key for the certificate");
        }

        X509Certificate2 certificate = this.GetCertificateWithPrivateKey(certificates);

        using X509Chain chain = new();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Only certificates added to CustomTrustStore count as roots, so the machine trust store
        // is ignored. Revocation is not checked, so no CRL or OCSP lookups are made.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;

        // Every other certificate in the bundle, intermediates included, is added as a trust
        // anchor.
        foreach (X509Certificate2 cert in certificates.Where(x => x != certificate))
        {
            chain.ChainPolicy.CustomTrustStore.Add(cert);
        }

        var chainResult = chain.Build(certificate);

        if (!chainResult)
        {
            // Each ChainStatus entry, such as an expired time validity, is joined into the message
            // as "Status: information".
            throw new ArgumentException("Certificate chain is not valid. " +
                string.Join(" ", chain.ChainStatus.Select(x => $"{x.Status}: {x.StatusInformation}")));
        }

        // Verify that the certificate has a UPN subject alternative name
        if (string.IsNullOrEmpty(certificate.SubjectAlternativeNameUpn()))
        {
            throw new ArgumentException("Certificate is missing User Principal Name");
        }
    }

    private X509Certificate2 GetCertificateWithPrivateKey(X509Certificate2Collection certificates)
    {
        return certificates.SingleOrDefault(x => x.HasPrivateKey);
    }
}
}
