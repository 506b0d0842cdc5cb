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
        CONNECT_FACETIME = 6
    }
}
