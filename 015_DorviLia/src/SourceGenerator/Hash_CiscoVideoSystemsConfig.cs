/*
 * Snapshots the booking-preservation flag and the integer TLS verify setting from the Cisco video
 * systems config; a null config gives false and zero.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_CiscoVideoSystemsConfig
    {
        public readonly bool PreserveExistingBookings;
        public readonly int PushTlsVerify;

        public Hash_CiscoVideoSystemsConfig(CiscoVideoSystemsConfig obj)
        {
            PreserveExistingBookings = default;
            PushTlsVerify = default;
            if (obj == null)
                return;

            PreserveExistingBookings = obj.PreserveExistingBookings;
            PushTlsVerify = obj.PushTlsVerify;
        }
    }
}
