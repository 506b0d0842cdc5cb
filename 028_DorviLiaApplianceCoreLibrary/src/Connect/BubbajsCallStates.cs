/*
 * Call-state names kept as string constants. Most constants hold their own name as text;
 * ReferringCall, HostInAnotherCall, MeetingPlatformError and WhiteScreenEmptyDom hold
 * upper-snake-case text instead.
 */
namespace DorviLia.Appliance.Core.Library.Connect
{
    public class BubbajsCallStates
    {
        public const string Initializing = "Initializing";
        public const string ConnectingToMeetingService = "ConnectingToMeetingService";
        public const string SelectorsInLobbyNotFound = "SelectorsInLobbyNotFound";
        public const string WaitingInALobbyToBeLetIn = "WaitingInALobbyToBeLetIn";
        public const string ConnectedToMeetingService = "ConnectedToMeetingService";
        public const string DisconnectedFromMeetingService = "DisconnectedFromMeetingService";
        /// <summary>
        /// The text differs from the constant name here, so match against the value and not the
        /// identifier.
        /// </summary>
        public const string ReferringCall = "REFERRING_CALL";
        public const string Failed = "Failed";
        public const string HostInAnotherCall = "HOST_IN_ANOTHER_CALL";
        public const string MeetingPlatformError = "MEETING_PLATFORM_ERROR";
        public const string WhiteScreenEmptyDom = "WHITE_SCREEN_EMPTY_DOM";
    }
}
