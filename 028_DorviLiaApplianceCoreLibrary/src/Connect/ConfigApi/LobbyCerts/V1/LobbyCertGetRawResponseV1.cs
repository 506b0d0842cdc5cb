/*
 * Stored lobby certificate record: its id, the tenant, the certificate with its password, and a
 * cloud environment value.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;

public class LobbyCertGetRawResponseV1
{
    public string LobbyCertificateId { get; set; }
    public string TenantId { get; set; }
    public string Certificate { get; set; }
    public string CertificatePassword { get; set; }
    public string CertificateCloudEnvironment { get; set; }
}
