/*
 * Prints the outbound IPs behind a host or URL to the console, throttled per input string by a
 * shared concurrent cache of last-log times. LogAsync checks the cache, resolves and prints
 * through LogHost, then stamps the cache; Log blocks on the same path.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DorviLia.Core.Library;

public static class LogOutboundIp
{
    /// <summary>
    /// Keyed by the exact input string, so a full URL and its bare host name are throttled
    /// separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _logCache = new ConcurrentDictionary<string, DateTime>();
    /// <summary>
    /// Read as minutes by ShouldLog, giving a 60-minute window per key.
    /// </summary>
    private const int logInterval = 60; // This is here to prevent spamming the logs by timing a minute before re-logging the same host.
    
    public static void Log(string host)
    {
        LogAsync(host).GetAwaiter().GetResult();
    }
    public static async Task LogAsync(string host)
    {
        if (ShouldLog(host))
        {
            await LogHost(host);
            // Stamped even when the DNS lookup failed, since LogHost swallows that error.
            UpdateLogCache(host);
        }
    }

    private static bool ShouldLog(string host)
    {
        if (host == null) return false;

        if (_logCache.TryGetValue(host, out var lastLogTime)
            && DateTime.UtcNow - lastLogTime < TimeSpan.FromMinutes(logInterval))
        {
            return false;
        }
        return true;
    }

    private static async Task LogHost(string host)
    {
        if (Uri.TryCreate(host, UriKind.Absolute, out Uri url))
        {
            host = new Uri(host).Host;
        }

        if (!IPAddress.TryParse(host, out IPAddress address))
        {
            try
            {
                foreach (var hostAddress in await Dns.GetHostAddressesAsync(host))
                {
                    if (!IsLocalAddress(hostAddress))
                    {
                        // Change to logger if preferred
                        Console.WriteLine("Outbound IP: " + hostAddress + " (" + host + ")");
                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot get IP address for host: " + host + ". Caught error from : " + e.Message);
            }
        }
        else
        {
            // Avoid logging loopback and link local addresses.
            if (!IsLocalAddress(address))
            {
                // Change to logger if preferred
                Console.WriteLine("Outbound IP: " + host);
            }
        }
    }

    internal static bool IsLocalAddress(IPAddress address)
    {
        // IPv4 private ranges such as 10.x or 192.168.x do not count as local and are still
        // printed.
        return IPAddress.IsLoopback(address)
            || address.IsIPv6LinkLocal
            || address.IsIPv6SiteLocal;
    }

    private static void UpdateLogCache(string host)
    {
        _logCache.AddOrUpdate(host, DateTime.UtcNow, (key, oldValue) => DateTime.UtcNow);
    }

    public static IReadOnlyDictionary<string, DateTime> GetLogCache()
    {
        // Returns a copy, a snapshot that later logs do not change.
        return new ConcurrentDictionary<string, DateTime>(_logCache);
    }
}
