/*
 * Request to store a certificate for a device URI, along with its password and cloud environment.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;

public class DeviceCertSaveRequestV4
{
    public string DeviceUri { get; set; }
    public string Certificate { get; set; }
    public string CertificatePassword { get; set; }
    public string CertificateCloudEnvironment { get; set; }
}
