/*
 * Builds a machine ID from the hardware address of the first network adapter that is up and is
 * Ethernet, Gigabit Ethernet or Wi-Fi. When no adapter qualifies it writes a console warning and
 * returns an empty string.
 */
using System.Linq;
using System;
using DorviLia.DalroTra.Interfaces;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace DorviLia.DalroTra.Client
{
    public sealed class CSharpMacAddressID : IMachineId
    {
        public string FindSystemID()
        {
            string currentID = "";
            var validNicTypes = new List<NetworkInterfaceType>()
            {
                NetworkInterfaceType.Ethernet,
                NetworkInterfaceType.GigabitEthernet,
                NetworkInterfaceType.Wireless80211
            };
            // Adapters are checked in the order the OS reports them, and the first acceptable
            // address wins, so adding or reordering adapters can change the ID.
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces().ToList())
            {
                if (validNicTypes.Contains(n.NetworkInterfaceType) && n.OperationalStatus == OperationalStatus.Up)
                {
                    var mac = n.GetPhysicalAddress()?.ToString();
                    // An empty address or one of all zeros is skipped, so the loop moves on to the
                    // next adapter instead of using it.
                    if (!string.IsNullOrEmpty(mac) && mac != "000000000000")
                    {
                        currentID += mac;
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(currentID))
            {
                Console.WriteLine("Failed to get a NIC Physice adress(MAC). Can create license validation issues.");
            }
            return currentID;
        }
    }
}
