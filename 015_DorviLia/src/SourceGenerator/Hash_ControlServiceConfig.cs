/*
 * Holds only the control service's Enabled flag as an immutable value, false when the config is
 * null.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_ControlServiceConfig
    {
        public readonly bool Enabled;

        public Hash_ControlServiceConfig(ControlServiceConfig obj)
        {
            Enabled = default;
            if (obj == null)
                return;

            Enabled = obj.Enabled;
        }
        
    }
}
