/*
 * Batch of devices to save; the list is initialised empty.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;

public class ConnectDevicesSaveRequestV4
{
    public List<ConnectDevice> ConnectDevices { get; set; } = new();
}
