/*
 * Builds SkiaSharp bitmaps for QR, login and select-meeting splash screens. Colors are given as
 * hex strings defaulting to a white background and black accent, with icons off by default. It
 * also adds a QR code to an existing image and exposes a settable QR position and size.
 */
using SkiaSharp;

namespace DorviLia.Appliance.Core.Library.Connect.Theme
{
    public interface ISplashScreenCreator
    {
        SKBitmap CreateQrSplashScreen(
            string backgroundColor = "#ffffff",
            string accentColor = "#000000",
            bool addIcons = false);

        SKBitmap CreateLogInSplashScreen(
            string backgroundColor = "#ffffff",
            string accentColor = "#000000",
            bool addIcons = false);
        SKBitmap CreateSelectMeetingSplashScreen(
            string backgroundColor = "#ffffff",
            string accentColor = "#000000",
            bool addIcons = false);
        SKBitmap AddQrToImage(
            SKBitmap img,
            string callId,
            string tenantId,
            bool isStaticMeeting = false);

        /// <summary>
        /// The positions are int, so they may be negative, whereas QrCodeSize is uint and cannot
        /// be.
        /// </summary>
        int QrCodePositionX { get; set; }
        int QrCodePositionY { get; set; }
        uint QrCodeSize { get; set; }
    }
}
