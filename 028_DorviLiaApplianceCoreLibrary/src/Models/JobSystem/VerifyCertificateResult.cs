/*
 * Result of a certificate check: subject, issuer, validity window, alternative names and the
 * intermediate chain, with each intermediate reduced to subject and issuer. Both lists start
 * empty, so callers can add to them without null checks.
 */
using System;
using System.Collections.Generic;
using DorviLia.Validation;

namespace DorviLia.Appliance.Core.Library.Models.JobSystem
{
    public class VerifyCertificateResult
    {

        [StigInputValidation]
        public string? Subject { get; set; }

        [StigInputValidation]
        public string? Issuer { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        [StigInputValidation]
        public List<string> AlternativeSubjectNames { get; set; } = new();
        public List<CertificateInfo> IntermediateCertificates { get; set; } = new();

    }

    public class CertificateInfo
    {
        [StigInputValidation]
        public string Subject { get; set; } = default!;

        [StigInputValidation]
        public string Issuer { get; set; } = default!;
    }
}
