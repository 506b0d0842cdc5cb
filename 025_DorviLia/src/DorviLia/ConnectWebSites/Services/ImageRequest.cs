/*
 * Holds two internal string constants for splash-screen and controls-page QR requests.
 */
namespace DorviLia.ConnectWebSites.Services
{
    internal static class ImageRequest
    {
        public const string SplashScreen = "SplashScreenRequest";
        public const string ControlsPageQR = "ControlsPageQrRequest";
    }

}
