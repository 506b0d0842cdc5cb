namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
    public enum ConnectivityType
    {
        /// <summary>
        /// Being 0, NOT_SET is what a default-initialised value reads as.
        /// </summary>
        NOT_SET = 0,
        CVI = 1,
        WEBRTC = 2,
        CONNECT_TEAMS = 3,
        CONNECT_GOOGLE = 4,
        CONNECT_ZOOM = 5,
        CONNECT_FACETIME = 6,

        // Preferences that 029's config adapter and endpoint managers add beside the ones above.
        CONNECT_ONPREM = 7,
        CONNECT_VPN = 8,
        CONNECT_MOBILE = 9,
        ONPREM = 10,
        WebEx = 11,
        Peer2PeerSkypeForBusiness = 12,

        // Other spellings that 029 uses for the members above.
        None = NOT_SET,
        CloudVideoInteropNative = CVI,
        WebRTC = WEBRTC,
        MicrosoftTeams = CONNECT_TEAMS,
        Meet = CONNECT_GOOGLE,
        Zoom = CONNECT_ZOOM
    }
}
