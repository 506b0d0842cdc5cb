/*
 * The save request fields plus the id of the certificate to update.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;

public class DeviceCertUpdateRequestV4 : DeviceCertSaveRequestV4
{
    public string CertificateId { get; set; }
}
