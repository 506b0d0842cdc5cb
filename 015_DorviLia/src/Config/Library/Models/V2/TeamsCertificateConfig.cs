/*
 * Holds a base64 PFX root certificate capped at 32768 characters, its password capped at 128, and
 * whether certificates are generated automatically, which defaults to true.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.V2
{
    public class TeamsCertificateConfig
    {
        [MaxLength(32768)]
        [StigInputValidation]
        public string? RootCertificatePfxBase64 { get; set; }

        [MaxLength(128)]
        [StigInputValidation]
        public string? RootCertificatePassword { get; set; }

        public bool AutoGenerateCertificates { get; set; } = true;
    }
}
