/*
 * Data holder for a loaded certificate: the leaf's subject, UPN and issuer, its validity window in
 * UTC, and the issuers found by walking from the leaf toward its root.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Connect.Certificates
{
#nullable disable warnings

    public class CertificateInfo
{
    public string Subject { get; set; }

    public string UserPrincipalName { get; set; }

    public string Issuer { get; set; }

    public DateTime ValidFrom { get; set; }

    public DateTime ValidTo { get; set; }

    public List<CertificateChainInfo> CertificateChain { get; set; }

    public class CertificateChainInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
    }
}
}
