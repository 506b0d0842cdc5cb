/*
 * Describes an outbound proxy and turns it into a WebProxy. Address, Username and Password are
 * each limited to 2048 characters. ProxyOptions holds nullable flags, so null stays distinct from
 * false.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;

namespace DorviLia.Config.Library.Models
{
    public class ProxyServerDetails
    {
        [StringLength(2048)]
        public string Address { get; set; }
        [StringLength(2048)]
        public string Username { get; set; }
        [StringLength(2048)]
        public string Password { get; set; }
        public int? Port { get; set; }

        public WebProxy ToWebProxy()
        {
            try
            {
                var proxy = new WebProxy(new Uri($"{Address}:{Port}"));

                if (!string.IsNullOrEmpty(Username))
                {
                    // Credentials are attached only when Username is non-empty. The password is
                    // passed as it is held.
                    proxy.Credentials = new NetworkCredential(Username, Password);
                }

                return proxy;
            }
            catch (Exception)
            {

            }

            // Returns null when building the Uri or the proxy throws, so callers must check for
            // null.
            return null;
        }
    }


    public class ProxyOptions
    {
        public bool? SensorsApi { get; set; }
        public bool? VideoSystems { get; set; }
        public bool? CalendarSettings { get; set; }
        public bool? McuGateway { get; set; }
        public bool? JoinUpgradeService { get; set; }
        public bool? ResolveExternalSkype { get; set; }
        public bool? CiscoTms { get; set; }
    }
}
