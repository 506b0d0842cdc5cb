/*
 * Response holding the id assigned to the saved lobby certificate.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;

public class LobbyCertSaveResponseV1
{
    public string LobbyCertificateId { get; set; }
}
