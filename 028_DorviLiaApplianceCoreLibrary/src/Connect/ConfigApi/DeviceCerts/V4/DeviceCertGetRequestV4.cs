/*
 * Request naming the device certificate to fetch by its id.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;

public class DeviceCertGetRequestV4
{
    public string CertificateId { get; set; }
}
