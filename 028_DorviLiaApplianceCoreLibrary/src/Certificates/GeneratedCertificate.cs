/*
 * Carries PFX bytes together with the password needed to open them.
 */
namespace DorviLia.Appliance.Core.Library.Certificates;

public class GeneratedCertificate
{
    public byte[] CertificatePfx { get; set; }
    public string Password { get; set; }
}
