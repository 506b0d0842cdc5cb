/*
 * Request naming the device certificate to delete by its id.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;

public class DeviceCertDeleteRequestV4
{
    public string CertificateId { get; set; }
}
