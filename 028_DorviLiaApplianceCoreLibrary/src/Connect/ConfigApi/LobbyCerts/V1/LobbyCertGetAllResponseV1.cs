/*
 * List of raw lobby certificate records; the type adds no members.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1
{
    public class LobbyCertGetAllResponseV1 : List<LobbyCertGetRawResponseV1>
    {
    }
}
