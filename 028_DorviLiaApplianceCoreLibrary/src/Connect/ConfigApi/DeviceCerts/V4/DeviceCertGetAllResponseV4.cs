/*
 * List of raw device certificate records; the type adds no members.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4
{
    public class DeviceCertGetAllResponseV4 : List<DeviceCertGetRawResponseV4>
    {
    }
}
