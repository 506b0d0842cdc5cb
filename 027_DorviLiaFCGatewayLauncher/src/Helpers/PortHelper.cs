/*
 * Lists the local ports in use by reading the Linux /proc/net tables for TCP, UDP and their IPv6
 * counterparts, and merging them into one list.
 */
using System.Net.Sockets;
using System.Numerics;

namespace DorviLia.FC.GatewayLauncher.Helpers;

public class PortHelper : IPortHelper
{
    public async Task<List<int>> GetUsedPorts()
    {
        // Root path of all net info
        string rootPath = Path.Combine("/", "proc", "net");

        string tcpFile = Path.Combine(rootPath, "tcp");
        string udpFile = Path.Combine(rootPath, "udp");

        string tcp6File = Path.Combine(rootPath, "tcp6");
        string udp6File = Path.Combine(rootPath, "udp6");
        
        List<int> tcpPortsUsed = await GetUsedPortsFromProcNetFile(tcpFile);
        List<int> udpPortsUsed = await GetUsedPortsFromProcNetFile(udpFile);
        List<int> tcp6PortsUsed = await GetUsedPortsFromProcNetFile(tcp6File);
        List<int> udp6PortsUsed = await GetUsedPortsFromProcNetFile(udp6File);

        // Union drops duplicates, so a port open over both TCP and UDP appears once.
        return tcpPortsUsed.Union(tcp6PortsUsed).Union(udpPortsUsed).Union(udp6PortsUsed).ToList();
    }

    private static async Task<List<int>> GetUsedPortsFromProcNetFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            // A missing table, such as on a host without IPv6, counts as no ports used.
            return new List<int>();
        }
        
        List<int> usedPorts = new List<int>();
        string[] lines = await File.ReadAllLinesAsync(filePath);
        foreach (string line in lines)
        {
            string[] parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // The header row has local_address in its second column and is skipped, as are blank
            // or too-short lines.
            if (parts.Length < 2 || parts[1] == "local_address" || line == "")
            {
                continue;
            }
            Int32 index = parts[1].LastIndexOf(':');
            string port = parts[1].Substring(index + 1);
            // The local address column ends in a hexadecimal port, so 0100007F:1F90 yields 8080.
            usedPorts.Add(Int32.Parse(port, System.Globalization.NumberStyles.HexNumber));
        }

        return usedPorts;
    }
}
