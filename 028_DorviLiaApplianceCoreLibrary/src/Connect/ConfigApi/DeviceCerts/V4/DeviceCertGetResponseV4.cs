/*
 * Parsed details of a device certificate: subject, UPN, issuer, validity window and chain entries.
 * The fields mirror CertificateInfo, including the nested pair that holds each chain certificate's
 * subject and issuer.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;

public class DeviceCertGetResponseV4
{
    public string Subject { get; set; }
    public string UserPrincipalName { get; set; }
    public string Issuer { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime ValidTo { get; set; }
    public List<CertificateInfo> CertificateChain { get; set; }

    public class CertificateInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
    }
}
