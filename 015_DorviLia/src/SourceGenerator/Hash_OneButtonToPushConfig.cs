/*
 * Captures the calendar connection Id, start and end buffer minutes, EWS emulator flag and
 * connector password of the one-button-to-push config as an immutable value.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_OneButtonToPushConfig
    {
        public readonly string CalendarConnectionId;
        public readonly int StartBufferMinutes;
        public readonly int EndBufferMinutes;
        public readonly bool EWSEmulatorEnabled;
        public readonly string HPPolyConnectorPassword;

        public Hash_OneButtonToPushConfig(OneButtonToPushConfig obj)
        {
            CalendarConnectionId = default;
            StartBufferMinutes = default;
            EndBufferMinutes = default;
            EWSEmulatorEnabled = default;
            HPPolyConnectorPassword = default;
            if (obj == null)
                return;

            // Only the two strings are coalesced to empty; the buffer minutes and flag copy
            // directly, so only a null config yields null strings.
            CalendarConnectionId = obj.CalendarConnectionId ?? string.Empty;
            StartBufferMinutes = obj.StartBufferMinutes;
            EndBufferMinutes = obj.EndBufferMinutes;
            EWSEmulatorEnabled = obj.EWSEmulatorEnabled;
            HPPolyConnectorPassword = obj.HPPolyConnectorPassword ?? string.Empty;
        }
    }
}
