/*
 * Vendor names as string constants, each value spelled like its name. Being const, they are
 * inlined into callers.
 */
namespace DorviLia.Appliance.Core.Library.Connect
{
    public static class DeviceVendor
    {
        public const string Other = "Other";

        public const string Zoom = "Zoom";

        public const string LifeSize = "LifeSize";

        public const string Cisco = "Cisco";
    }
}
