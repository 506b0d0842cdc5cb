/*
 * Defines string keys for endpoint status values, such as connection and authentication, browser
 * engine features, registrations, the current call, microphone mute, software version and
 * installed macros. Each value is the same text as its field name, so renaming a field leaves its
 * key text unchanged, and changing the text changes the key itself.
 */
namespace DorviLia.Appliance.Core.Library.Keys
{
    public static class EndpointStatusKeys
    {
        /// <summary>
        /// These entries are plain static fields, not readonly, so any code can reassign them at
        /// runtime.
        /// </summary>
        public static string Connected = "Connected";
        public static string Authenticated = "Authenticated";
        public static string WebEngineOn = "WebEngineOn";
        public static string WebRtcOn = "WebRtcOn";
        public static string WebRtcTeamsAvailable = "WebRtcTeamsAvailable";
        public static string WebRtcGoogleMeetAvailable = "WebRtcGoogleMeetAvailable";
        public static string WebexDeviceId = "WebexDeviceId";
        public static string TlsVerifyOn = "TlsVerifyOn";
        public static string PeopleCountOutOfCall = "PeopleCountOutOfCall";
        public static string PeoplePresenceDetector = "PeoplePresenceDetector";
        public static string EwsEmulatorUsed = "EwsEmulatorUsed";
        public static string SipRegistration = "SipRegistration";
        public static string H323Registration = "H323Registration";
        public static string WebexRegistration = "WebexRegistration";
        public static string CurrentCallUri = "CurrentCallUri";
        public static string CurrentCallId = "CurrentCallId";
        public static string CurrentCallDirection = "CurrentCallDirection";
        public static string CurrentCallConnectedAt = "CurrentCallConnectedAt";
        public static string MicrophonesMute = "MicrophonesMute";
        public static string SoftwareDisplayName = "SoftwareDisplayName";
        public static string SoftwareVersion = "SoftwareVersion";
        /// <summary>
        /// From here to the end the fields are readonly, so their values are fixed once the class
        /// is initialised.
        /// </summary>
        public static readonly string BookingMacro = "BookingMacro";
        public static readonly string AutodialMacro = "AutodialMacro";
        public static readonly string ConnectControlMacro = "ConnectControlMacro";
        public static readonly string JoinByIdMacro = "JoinByIdMacro";
        public static readonly string JoinByIdPwdMacro = "JoinByIdPwdMacro";
        public static readonly string DualScreensMacro = "DualScreensMacro";
        public static readonly string GoMacro = "GoMacro";
        public static readonly string DisplayName = "DisplayName";
        public static readonly string PrimarySipUri = "PrimarySipUri";
	}
}
