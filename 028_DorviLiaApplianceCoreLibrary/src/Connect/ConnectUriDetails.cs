/*
 * Carries a raw URI together with optional call options and quick-connect details.
 */
#nullable enable
namespace DorviLia.Appliance.Core.Library.Connect
{
    public class ConnectUriDetails
    {
        public string? UriRaw { get; set; }

        public CallOptions? CallOptions { get; set; }

        public QuickConnectInfo? QuickConnectInfo { get; set; }

    }
}
