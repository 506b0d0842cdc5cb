/*
 * Stored device certificate record: its id, the device URI, the certificate with its password, and
 * a cloud environment value.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;

public class DeviceCertGetRawResponseV4
{
    public string CertificateId { get; set; }
    public string DeviceUri { get; set; }
    public string Certificate { get; set; }
    public string CertificatePassword { get; set; }
    public string CertificateCloudEnvironment { get; set; }
}
