/*
 * Request model naming the lobby certificate to delete by its identifier.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;

public class LobbyCertDeleteRequestV1
{
    public string? LobbyCertificateId { get; set; }
}
