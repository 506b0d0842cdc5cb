/*
 * Same shape as the raw lobby record; the type adds no members.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;

public class LobbyCertGetResponseV1 : LobbyCertGetRawResponseV1
{
}
