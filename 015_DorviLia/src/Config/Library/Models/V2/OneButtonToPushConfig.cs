/*
 * Holds the One Button To Push settings: the calendar connection to use, start and end buffers, an
 * emulator flag and an optional connector password.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Validation;
using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.V2
{
    public class OneButtonToPushConfig
    {
        [StigInputValidation]
        public string CalendarConnectionId { get; set; } = string.Empty;

        /// <summary>
        /// Both buffers allow 0 to 1440 minutes, which is up to one full day.
        /// </summary>
        [Range(0, 1440)]
        public int StartBufferMinutes { get; set; } = 0;

        [Range(0, 1440)]
        public int EndBufferMinutes { get; set; } = 0;
        public bool EWSEmulatorEnabled { get; set; } = false;

        [PasswordLength(50)]
        [StigInputValidation]
        public string? HPPolyConnectorPassword { get; set; }

        /// <summary>
        /// Depends only on a non-blank calendar connection id. The buffers, the flag and the
        /// password do not affect it.
        /// </summary>
        public bool Configured => !string.IsNullOrWhiteSpace(CalendarConnectionId);

        public override int GetHashCode()
        {
            // The hash includes the password, and a null password is accepted.
            return HashCode.Combine(CalendarConnectionId, StartBufferMinutes, EndBufferMinutes, EWSEmulatorEnabled, HPPolyConnectorPassword);
        }
    }
}
