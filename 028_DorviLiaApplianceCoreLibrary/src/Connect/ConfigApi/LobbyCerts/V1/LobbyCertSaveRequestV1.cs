/*
 * Request to store a lobby certificate with its password and cloud environment.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;

public class LobbyCertSaveRequestV1
{
    public string Certificate { get; set; }
    public string CertificatePassword { get; set; }
    public string CertificateCloudEnvironment { get; set; }
}
