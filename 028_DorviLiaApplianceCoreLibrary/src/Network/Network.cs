using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;

using DorviLia.Core.Library;


namespace DorviLia.Appliance.Core.Library.Network
{

  /// <summary>
  /// Interface data is cached for one minute under NetworkinfosCache_LOCK. Overrides from the
  /// config file and environment variables are applied on top of it.
  /// </summary>
  public static class NetworkHelper
  {
    static object NetworkinfosCache_LOCK = new object();
    private static DateTime? _earliestNextCaching;
    private static List<NetworkInfoItem>? NetworkinfosCache;

    /// <summary>
    /// Can be used in unit tests
    /// </summary>
    /// <param name="networkInfoItems"></param>
    public static void OverrideNetworkInfo(List<NetworkInfoItem> networkInfoItems)
    {
      lock (NetworkinfosCache_LOCK)
      {
        NetworkinfosCache = networkInfoItems;
        // MaxValue never lies before UtcNow, so the injected list is kept until
        // ResetNetworkInfoCache.
        _earliestNextCaching = DateTime.MaxValue;
      }
    }

    /// <summary>
    /// Can be used in unit tests
    /// </summary>
    public static void ResetNetworkInfoCache()
    {
      NetworkinfosCache = null;
      _earliestNextCaching = null;
    }


    private static List<NetworkInfoItem> GetNetworkinfoCache()
    {
      lock (NetworkinfosCache_LOCK)
      {
        // Refreshes on first use or once the one-minute window has passed.
        if (_earliestNextCaching == null || _earliestNextCaching.Value < DateTime.UtcNow)
        {//Create a new cache
          var ActiveNetworkinfos = GetNetworkinfos();

          var networkconfigs = NetworkinterfacesconfigFilehandler.ReadFromDisk();

          if (networkconfigs?.Count > 0)
          {
            foreach (var item in networkconfigs)
            {
              // Config entries are matched to interfaces by name, ignoring case. Entries with no
              // matching interface are ignored.
              var found = ActiveNetworkinfos.Where(i => string.Equals(i.NetworkInterfaceName, item.Device, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
              if (found != null)
              {
                // This replaces the default empty list and may set it to null when the entry lists
                // no services.
                found.Services = item.Services;

                // Without a NAT entry the NAT address is the interface's own IPv4 and FQDN is left
                // as it was. With one, FQDN comes from the same entry.
                if (string.IsNullOrWhiteSpace(item.Nat))
                  found.IPv4Address_NAT = found.IPv4Address;
                else
                {
                  found.IPv4Address_NAT = item.Nat;
                  found.FQDN = item.FQDN;
                }
              }
            }
          }

          NetworkinfosCache = ActiveNetworkinfos;
          _earliestNextCaching = DateTime.UtcNow.AddMinutes(1);
        }

        // The list is a copy, but the items are shared with the cache. Changes made to a returned
        // item, such as environment overrides, persist until the next refresh.
        return NetworkinfosCache.ToList();
      }
    }


    /// <summary>
    /// Picks the first interface that is up with a usable IPv4, then any with a usable IPv4. Throws
    /// if interfaces exist but none qualifies, and returns null when there are none.
    /// </summary>
    public static NetworkInfoItem GetNetworkinfo()
    {
      var cache = GetNetworkinfoCache().ToList();

      //If wasUp and isValidIPv4
      var networkinfo = (from i in cache where i != null && i.WasUp && i.IsValidIPv4() select i).FirstOrDefault();
      if (networkinfo != null)
        return OverrideIPWithEnvironmentvariables(networkinfo);

      //If valid IPv4, regardless of being up
      networkinfo = (from i in cache where i != null && i.IsValidIPv4() select i).FirstOrDefault();
      if (networkinfo != null)
        return OverrideIPWithEnvironmentvariables(networkinfo);

      //Throw if any interface exists, otherwise return null
      networkinfo = (from i in cache select i).FirstOrDefault();
      if (networkinfo != null)
        throw new Exception("Did not find an ip address");

      // Only reached with null, which the override passes through unchanged.
      return OverrideIPWithEnvironmentvariables(networkinfo);
    }


    /// <summary>
    /// Same tiers as GetNetworkinfo, but an interface qualifies with either a usable IPv4 or a
    /// usable IPv6.
    /// </summary>
    public static NetworkInfoItem GetNetworkinfo_IPv4OrIPv6()
    {
      var cache = GetNetworkinfoCache().ToList();

      //If wasUp and IPv4 or IPv6
      var networkinfo = (from i in cache where i != null && i.WasUp && i.IsValidIPv4OrIPv6() select i).FirstOrDefault();
      if (networkinfo != null)
        return OverrideIPWithEnvironmentvariables(networkinfo);

      //If IPv4 or IPv6
      networkinfo = (from i in cache where i != null && i.IsValidIPv4OrIPv6() select i).FirstOrDefault();
      if (networkinfo != null)
        return OverrideIPWithEnvironmentvariables(networkinfo);

      //Throw if any interface exists, otherwise return null
      networkinfo = (from i in cache select i).FirstOrDefault();
      if (networkinfo != null)
        throw new Exception("Did not find an ip address");

      return OverrideIPWithEnvironmentvariables(networkinfo);
    }


    /// <summary>
    /// Interfaces that list the service, ignoring case, win. Otherwise every up interface with a
    /// usable IPv4 is returned; the result may be empty but is never null.
    /// </summary>
    public static List<NetworkInfoItem> GetNetworkinfos_forService(string servicename)
    {
      if (string.IsNullOrWhiteSpace(servicename))
        throw new Exception("Servicename was null");

      var cache = GetNetworkinfoCache().ToList();

      //Try and find objects where services are specified
      var networkconfigs = cache.Where(i => i != null && i.Services != null && i.Services.Contains(servicename, StringComparer.OrdinalIgnoreCase)).ToList();
      if (networkconfigs.Count > 0)
        return networkconfigs;

      //No objects with services are specified, look for up and valid
      networkconfigs = cache.Where(i => i != null && i.WasUp && i.IsValidIPv4()).ToList();
      return networkconfigs;
    }


    /// <summary>
    /// Port 0 makes the OS choose a free port. The listener is stopped before returning, so nothing
    /// holds the port afterwards.
    /// </summary>
    public static int FreeTcpPort()
    {
      TcpListener l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    /// <summary>
    /// Returns the internal/non-NAT IP address of 'me'
    /// </summary>
    /// <remarks>Only prefer IPv4</remarks>
    /// <returns></returns>
    public static string GetMyIp4Address()
    {
      // Can throw when interfaces exist but none has a usable IPv4.
      return GetNetworkinfo()?.IPv4Address;
    }

    /// <summary>
    /// Returns the internal/non-NAT IP address of 'me'
    /// </summary>
    /// <remarks>Will return IPv6 address if IPv4 address is not found. Prefers IPv6 when PreferIPv6 is set</remarks>
    /// <returns></returns>
    public static string? GetMyIpAddress()
    {
      var networkinfo =GetNetworkinfo_IPv4OrIPv6();
      if (networkinfo == null)
        return null;
      else if (networkinfo.PreferIPv6 && networkinfo.IsValidIPv6())
        return networkinfo.IPv6Address;
      else if (networkinfo.IsValidIPv4())
        return networkinfo.IPv4Address;
      else if (networkinfo.IsValidIPv6())
        return networkinfo.IPv6Address;

      return null;
    }

    static string? GetIPAddressFromEnvironment()
    {
      // A non-blank NIC_IP takes precedence over NIC_INTERNAL_IPv4.
      if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("NIC_IP")))
        return Environment.GetEnvironmentVariable("NIC_IP");

      //else
      return Environment.GetEnvironmentVariable("NIC_INTERNAL_IPv4");
    }

    static NetworkInfoItem OverrideIPWithEnvironmentvariables(NetworkInfoItem info)
    {
      if (info != null)
      {
        var fromEnv = GetIPAddressFromEnvironment();

        // A value containing a colon is treated as IPv6 and sets PreferIPv6. Otherwise it replaces
        // the IPv4 address and clears PreferIPv6. A value equal to the current address changes
        // nothing, not even PreferIPv6.
        if (!string.IsNullOrEmpty(fromEnv) && fromEnv != info.IPv4Address && !IsIPv6(fromEnv))
        {
          info.IPv4Address = fromEnv;
          info.PreferIPv6 = false;
        }
        else if (!string.IsNullOrEmpty(fromEnv) && fromEnv != info.IPv6Address && IsIPv6(fromEnv))
        {
          info.IPv6Address = fromEnv;
          info.PreferIPv6 = true;
        }
      }

      return info;
    }

    /// <summary>
    /// Returns true if the address contains a colon, as IPv6 addresses do
    /// </summary>
    internal static bool IsIPv6(string? ip)
    {
      return ip == null ? false : ip.Contains(":");
    }

    /// <summary>
    /// Returns proper formatted value for an ip address. If an IPv6 it returns the brackets needed to support ports in urls
    /// </summary>
    /// <param name="ip"></param>
    /// <returns></returns>
    public static string? WrapIPv6Address(string? ip)
    {
      // Null passes through. For example, "fe80::1" becomes "[fe80::1]".
      if (IsIPv6(ip) && (!ip.StartsWith('[') || !ip.EndsWith(']')))
        return $"[{ip}]";
      else
        return ip;
    }

    public static string? GetMyNetworkinterfacename()
    {
      return GetNetworkinfo_IPv4OrIPv6()?.NetworkInterfaceName;
    }


    /// <summary>
    /// Returns the NAT IP address of 'me'
    /// </summary>
    /// <returns></returns>
    public static string? GetMyNatAddress()
    {
      var networkinfo = GetNetworkinfo();
      // Falls back to the plain IPv4 when no NAT address is set. Can throw like GetNetworkinfo.
      if (!string.IsNullOrWhiteSpace(networkinfo?.IPv4Address_NAT))
        return networkinfo.IPv4Address_NAT;
      else if (networkinfo == null)
        return null;
      else
        return networkinfo.IPv4Address;
    }


    public static List<NetworkInfoItem> GetNetworkinfos_activeAndValidOnly()
    {
      var cache = GetNetworkinfoCache().ToList();
      return (from n in cache where n != null && n.WasUp && n.IsValidIPv4() select n).ToList();
    }


    public static List<NetworkInfoItem> GetNetworkinfos_ALL()
    {
      var cache = GetNetworkinfoCache().ToList();
      return (from n in cache where n != null select n).ToList();
    }


    private static List<NetworkInfoItem> GetNetworkinfos()
    {
      // Only wired and Wi-Fi adapters are considered; loopback, tunnels and others are skipped.
      var iftypestocheck = new List<NetworkInterfaceType>() { NetworkInterfaceType.Ethernet, NetworkInterfaceType.GigabitEthernet, NetworkInterfaceType.Wireless80211 };

      return NetworkInterface.GetAllNetworkInterfaces()
                             .Where(item => iftypestocheck.Contains(item.NetworkInterfaceType))
                             .Select(item => new NetworkInfoItem
                             {
                               NetworkInterfaceName = item.Name,
                               NetworkType = item.NetworkInterfaceType.ToString(),
                               PhysicalMacAddress = item.GetPhysicalAddress().ToString(),
                               IPv4Address = item.GetIPProperties().UnicastAddresses.Where(ip => ip != null && ip?.Address?.AddressFamily == AddressFamily.InterNetwork).Select(ip => ip?.Address?.ToString()).FirstOrDefault(),  //User Unicast.Address not AnycastAddresses
                               IPv6Address = item.GetIPProperties().UnicastAddresses.Where(ip => ip != null && ip?.Address?.AddressFamily == AddressFamily.InterNetworkV6 && ip?.Address?.IsIPv6LinkLocal == false).Select(ip => ip?.Address?.ToString()).FirstOrDefault(),  //User Unicast.Address not AnycastAddresses
                                                                                                                                                                                                                                                   //Only single operational status is "up". Up_or_Unknown will return ok if operatingsystem doesnt know?
                                                                                                                                                                                                                                                   //Making a ping request to the local address will give the correct answer, but in background tasks, we want to iterate all networkinterfaces
                               WasUp = item.OperationalStatus == OperationalStatus.Up,
                               HostName = Dns.GetHostName(),
                             }).ToList();
    }


    /// <summary>
    /// Returns hostname of current assigned network. (Not unique)
    /// </summary>
    /// <returns></returns>
    public static string GetHostname()
    {
      return Dns.GetHostName();
    }


    /// <summary>
    /// Check if a hostname is pointing to this device, and returns true if it is an external ip, or can't reach the host, for instance goes through a proxy
    /// </summary>
    /// <param name="hostname"></param>
    /// <returns></returns>
    public static bool TryCheckIfAddressIsExternal(string hostname)
    {
      try
      {
        //Simplest check, if is localhost
        if (hostname == "127.0.0.1" || hostname == "::1")
          return false;

        // A blank hostname falls through and is reported as external.
        if (!string.IsNullOrEmpty(hostname))
        {
          //Get ip address of the returned hostname
          IPAddress googleHostIP = Dns.GetHostAddresses(hostname)[0];

          //Resolve the domain name for this computer
          IPAddress[] localhostIPs = Dns.GetHostAddresses(Dns.GetHostName());

          //If is loopback
          if (IPAddress.IsLoopback(googleHostIP))
            return false;

          //Loop over the IP addresses (this computer) and compare it to the IP returned from the domain to verify if its bound to this system
          foreach (IPAddress address in localhostIPs)
          {
            if (address.Equals(googleHostIP))
              return false;
          }
        }

        return true;
      }
      catch (Exception ex)
      {
        Console.WriteLine($"Was unable to check if hostname in bootstrap-file was external/internal, assumes external. " + ex.Message);
        return true; //Assume its external
      }
    }

    public static bool IsIPv6SupportedByOS()
    {
      return Socket.OSSupportsIPv6;
    }

  }

  /// <remarks>We dont place this internal, since it gets exposed through the api control</remarks>
  [DebuggerDisplay("{ToString()}")]
  public class NetworkInfoItem
  {
    public string? PhysicalMacAddress;
    public string? IPv4Address;
    public string? IPv6Address;
    public bool PreferIPv6;
    public string? NetworkInterfaceName;
    public string? NetworkType;
    public string? HostName;
    public bool WasUp;
    public override string ToString()
    {
      return $"UP:{WasUp}, IPv4: {IPv4Address}, IPv6: {IPv6Address}, NAT:{IPv4Address_NAT}, FQDN:{FQDN}, MAC:{PhysicalMacAddress}, NAME:{NetworkInterfaceName}";
    }

    /// <summary>
    /// contains the public/nat address if any
    /// </summary>
    public string? IPv4Address_NAT { get; set; }

    public string? FQDN { get; set; }
    public bool FoundIp4Address
    {
      get
      {
        if (string.IsNullOrWhiteSpace(IPv4Address) && IPv4Address != "0.0.0.0")
          return false;
        else
          return true;
      }
    }
    public bool FoundIPv6Address
    {
      get
      {
        if (string.IsNullOrWhiteSpace(IPv6Address) && IPv6Address != "::1")
          return false;
        else
          return true;
      }
    }

    public bool IsValidIPv4()
    {
      return (!string.IsNullOrWhiteSpace(IPv4Address) && IPv4Address != "0.0.0.0" && IPv4Address != "255.255.255.255" && !IPv4Address.StartsWith("127.", StringComparison.Ordinal));
    }

    public bool IsValidIPv6()
    {
      // Exclude null/empty, loopback ::1, and IPv6 link-local fe80::/10
      return (!string.IsNullOrWhiteSpace(IPv6Address) && IPv6Address != "::1" && !IPv6Address.StartsWith("fe80:", StringComparison.OrdinalIgnoreCase));
    }

    public bool IsValidIPv4OrIPv6() { return IsValidIPv4() || IsValidIPv6(); }

    /// <summary>
    /// Starts empty but can become null when a config entry is applied.
    /// </summary>
    public List<string> Services { get; set; } = new List<string>();
  }

  /// <remarks>We dont place this internal, since it gets exposed through the api control</remarks>
  [DebuggerDisplay("{GetDebuginfo()}")]
  public class
  NetworkinterfaceConfig
  {
    /// <remarks>Specifies the operating system device or interface name to associate with these settings.
    /// This allows fine-grained control over how the network API communicates over specific network adapters.</remarks>
    public string? Device { get; set; }

    /// <summary>
    /// If defined, will limit what services can be contacted on this interface
    /// </summary>
#pragma warning disable CA1819 // Properties should not return arrays
    public List<string>? Services { get; set; }   
#pragma warning restore CA1819 // Properties should not return arrays

    public string? Nat { get; set; }

    public string? FQDN { get; set; }

    /// <summary>
    /// For example, Device eth0 with Nat set and Services a,b gives "eth0(&lt;Nat&gt;) - SERVICES;
    /// a,b".
    /// </summary>
    public string GetDebuginfo()
    {
      var output = Device;

      if (!string.IsNullOrWhiteSpace(Nat))
        output += $"({Nat})";

      if (Services?.Count > 0)
        output += $" - SERVICES; " + string.Join(',', Services);

      return output;
    }
  }
} //End of namespace
