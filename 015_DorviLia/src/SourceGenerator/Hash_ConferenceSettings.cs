/*
 * Builds an immutable copy of conference message settings: the enable flag, three message texts,
 * the display duration and display modes, the warning timing strings and the display name. Every
 * string field falls back to empty when the source holds null, so a non-null config never yields
 * null text.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_ConferenceSettings
    {
        public readonly bool Enabled;
        public readonly string EndWarningText;
        public readonly string EndingText;
        public readonly string CancelledText;
        public readonly int MessageDisplayDurationSeconds;
        public readonly bool MessageDisplayModeInVideo;
        public readonly bool MessageDisplayModeInChat;
        public readonly string ShowWarningsBeforeMinutes;
        public readonly string EndOfConferenceWarningsAreRelativeTo;
        public readonly string MeetingManagerDisplayName;

        public Hash_ConferenceSettings(ConferenceSettings obj)
        {
            // All fields are set to defaults first because a struct constructor must assign each
            // field before it can return early on a null config.
            Enabled = default;
            EndWarningText = default;
            EndingText = default;
            CancelledText = default;
            MessageDisplayDurationSeconds = default;
            MessageDisplayModeInVideo = default;
            MessageDisplayModeInChat = default;
            ShowWarningsBeforeMinutes = default;
            EndOfConferenceWarningsAreRelativeTo = default;
            MeetingManagerDisplayName = default;

            // With a null config, string fields stay null rather than empty, so a missing config
            // and one with null texts give different values.
            if (obj == null)
                return;
                Enabled = obj.Enabled;
                EndWarningText = obj.EndWarningText ?? string.Empty;
                EndingText = obj.EndingText ?? string.Empty;
                CancelledText = obj.CancelledText ?? string.Empty;
                MessageDisplayDurationSeconds = obj.MessageDisplayDurationSeconds;
                MessageDisplayModeInVideo = obj.MessageDisplayModeInVideo;
                MessageDisplayModeInChat = obj.MessageDisplayModeInChat;
                // ShowWarningsBeforeMinutes stays the raw string and is not parsed into minutes
                // here.
                ShowWarningsBeforeMinutes = obj.ShowWarningsBeforeMinutes ?? string.Empty;
                EndOfConferenceWarningsAreRelativeTo = obj.EndOfConferenceWarningsAreRelativeTo ?? string.Empty;
                MeetingManagerDisplayName = obj.MeetingManagerDisplayName ?? string.Empty;
        }
        
    }
}
