/*
 * Response holding the id assigned to the saved device certificate.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;

public class DeviceCertSaveResponseV4
{
    public string CertificateId { get; set; }
}
