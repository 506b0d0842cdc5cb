/*
 * Gets a Windows machine ID by trying three sources in turn: the system product UUID over CIM, the
 * same UUID from the wmic command, and then the MAC address of the fastest active adapter that has
 * sent traffic. The first result is cached in a static field shared by all instances, so later
 * calls in the process skip the lookups. UUIDs come back lowercase, while the MAC fallback is
 * uppercase hex, so the ID's form depends on which source succeeded.
 */
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using Microsoft.Management.Infrastructure.Serialization;
using DorviLia.DalroTra.Interfaces;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;


namespace DorviLia.DalroTra.Client
{
    public sealed class WindowsMotherboardID : IMachineId
    {
        /// <summary>
        /// Finds an 8-4-4-4-12 hex UUID anywhere in the text, so header lines and whitespace around
        /// the value are ignored.
        /// </summary>
        Regex pattern = new System.Text.RegularExpressions.Regex(@"([a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12})", RegexOptions.IgnoreCase);

        /// <summary>
        /// Static cache shared by every instance, where empty means no ID has been found yet.
        /// </summary>
        static string FoundUUID = string.Empty;

        public string FindSystemID()
        {
            if (string.IsNullOrEmpty(FoundUUID))
            {
                try
                {
                    try
                    {
                        FoundUUID = FindSystemIDWithCim();
                    }
                    catch
                    {
                        try
                        {
                            FoundUUID = FindSystemIDWithWmic();
                        }
                        catch
                        {
                            FoundUUID = FindMacAddress();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only when the MAC fallback also fails, and that last failure's
                    // message is included.
                    throw new System.Exception("Can't find motherboard ID - problem with implementation, contact support (" + ex.Message + ")");
                }
            }
            return FoundUUID;
        }

        private string FindSystemIDWithCim()
        {
#pragma warning disable CA1416 // Validate platform compatibility - use of CimSession is not CA1416 compatible but we need a better method to get UUID than WMI
            var session = CimSession.Create(null);
            // Takes the UUID property of the first Win32_ComputerSystemProduct instance. A missing
            // instance or property becomes an empty string, which the pattern then rejects.
            string output = session.QueryInstances(@"root\cimv2", "WQL", @"SELECT UUID FROM Win32_ComputerSystemProduct")
                .FirstOrDefault()?.CimInstanceProperties["UUID"]?.Value?.ToString() ?? "";
            var match = pattern.Match(output);
            if (match.Success)
            {
                return match.Value.ToLowerInvariant();
            }
            throw new Exception("Output of wmic not as expected, UUID not found");
#pragma warning restore CA1416 // Validate platform compatibility
        }

        private string FindSystemIDWithWmic()
        {
            // Runs wmic through cmd.exe with redirected output and reads stdout after the process
            // exits, and the pattern picks the UUID out of that text.
            Process pProcess = new Process();
            pProcess.StartInfo.FileName = @"CMD.exe";
            pProcess.StartInfo.Arguments = @"/C wmic csproduct get UUID";
#pragma warning disable CA1416 // Validate platform compatibility - this implementation should not be used at all
            pProcess.StartInfo.UseShellExecute = false;
#pragma warning restore CA1416 // Validate platform compatibility
            pProcess.StartInfo.RedirectStandardOutput = true;
            pProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            pProcess.Start();
            pProcess.WaitForExit();
            string output = pProcess.StandardOutput.ReadToEnd();
            var match = pattern.Match(output);
            if (match.Success)
            {
                return match.Value.ToLowerInvariant();
            }
            throw new Exception("Output of wmic not as expected, UUID not found");
        }

        /// <summary>
        /// Keeps adapters that are up, are not loopback and have sent bytes, then picks the one
        /// with the highest reported Speed.
        /// </summary>
        private string FindMacAddress()
        {
            //Find the most likely NIC that is used for communication
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x =>
                    x.OperationalStatus == OperationalStatus.Up &&
                    x.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    x.GetIPStatistics().BytesSent > 0
                )
                .OrderByDescending(x => x.Speed)
                .FirstOrDefault();

            if (nic == null)
            {
                throw new Exception("Unable to find mac address");
            }

            // PhysicalAddress.ToString gives uppercase hex with no separators, such as
            // "001A2B3C4D5E".
            return nic.GetPhysicalAddress().ToString();
        }
    }
}
