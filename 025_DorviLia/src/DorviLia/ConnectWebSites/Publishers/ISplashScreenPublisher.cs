/*
 * Names the splash screens as string constants and declares publishing one of them for a call and
 * tenant.
 */
namespace DorviLia.ConnectWebSites.Publishers
{
    public static class SplashScreenHelper
    {
        public const string QrScreen = "qr_screen";
        public const string LoginScreen = "login_screen";
        public const string SelectMeetingScreen = "select_screen";
        public const string JoinMeetingScreen = "join_screen";
        public const string JoinMeetingScreenOriginal = "join_screen_original";
    }

    public interface ISplashScreenPublisher
    {
        /// <summary>
        /// isStaticMeeting is optional and is false when omitted.
        /// </summary>
        Task PublishSplashScreen(string splashScreen, string callId, string tenantId, bool isStaticMeeting = false);
    }
}
