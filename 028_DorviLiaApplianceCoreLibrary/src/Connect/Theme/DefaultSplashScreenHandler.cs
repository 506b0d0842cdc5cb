/*
 * Supplies the default splash and logo bitmaps, building each one only on first access through
 * Lazy and passing the cached bitmap through CloneBitmap on every read. Three screens are drawn by
 * the splash creator with a white background and black accent, and no icons. The join screen and
 * logo are decoded from files under the assets folder.
 */
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Helpers.Images;

namespace DorviLia.Appliance.Core.Library.Connect.Theme;

public class DefaultSplashScreenHandler : IDefaultSplashScreenHandler
{
    /// <summary>
    /// Each Lazy built from a factory uses the default thread-safe mode, so concurrent first reads
    /// run the factory only once.
    /// </summary>
    private readonly Lazy<SKBitmap> _defaultQrSplash;
    private readonly Lazy<SKBitmap> _defaultLoginSplash;
    private readonly Lazy<SKBitmap> _defaultSelectMeetingSplash;
    private readonly Lazy<SKBitmap> _defaultJoinSplash;
    private readonly Lazy<SKBitmap> _defaultLogoImage;

    public DefaultSplashScreenHandler(ISplashScreenCreator splashCreator)
    {
        _defaultQrSplash = new Lazy<SKBitmap>(() => splashCreator.CreateQrSplashScreen("#ffffff", "#000000"));
        _defaultLoginSplash = new Lazy<SKBitmap>(() => splashCreator.CreateLogInSplashScreen("#ffffff", "#000000"));
        _defaultSelectMeetingSplash = new Lazy<SKBitmap>(() => splashCreator.CreateSelectMeetingSplashScreen("#ffffff", "#000000"));
        // The path depends on the process's current directory, because AssetsBasePath is fixed
        // from it.
        _defaultJoinSplash = new Lazy<SKBitmap>(() => SkiaBitmapExtensions.DecodeFile(Path.Combine(SplashScreenCreator.AssetsBasePath, "img", "join_screen.jpg")));
        _defaultLogoImage = new Lazy<SKBitmap>(() => SkiaBitmapExtensions.DecodeFile(Path.Combine(SplashScreenCreator.AssetsBasePath, "img", "logo.png")));
    }

    /// <summary>
    /// Each read calls CloneBitmap on the cached bitmap; the cached instance is never returned
    /// directly.
    /// </summary>
    public SKBitmap SplashQr => _defaultQrSplash.Value.CloneBitmap();

    public SKBitmap SplashLogin => _defaultLoginSplash.Value.CloneBitmap();

    public SKBitmap SplashSelectMeeting => _defaultSelectMeetingSplash.Value.CloneBitmap();

    public SKBitmap SplashJoinScreen => _defaultJoinSplash.Value.CloneBitmap();

    public SKBitmap ImageLogo => _defaultLogoImage.Value.CloneBitmap();
}
