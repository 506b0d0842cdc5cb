/*
 * The save request fields plus the id of the lobby certificate to update.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;

public class LobbyCertUpdateRequestV1 : LobbyCertSaveRequestV1
{
    public string LobbyCertificateId { get; set; }
}
