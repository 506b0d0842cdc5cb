/*
 * Exposes five read-only SkiaSharp bitmaps: four splash images for the QR, login,
 * meeting-selection and join screens, plus a logo.
 */
using SkiaSharp;

namespace DorviLia.Appliance.Core.Library.Connect.Theme
{
    public interface IDefaultSplashScreenHandler
    {
        SKBitmap SplashQr { get; }
        SKBitmap SplashLogin { get; }
        SKBitmap SplashSelectMeeting { get; }
        SKBitmap SplashJoinScreen { get; }
        SKBitmap ImageLogo { get; }
    }
}
