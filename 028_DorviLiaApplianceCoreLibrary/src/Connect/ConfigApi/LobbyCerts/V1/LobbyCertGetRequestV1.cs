/*
 * Request naming the lobby certificate to fetch by its id.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;

public class LobbyCertGetRequestV1
{
    public string LobbyCertificateId { get; set; }
}
