namespace DorviLia.ConnectWebSites.Models;

/// <summary>
/// Class used to transfer data to the controls pages
/// </summary>
public class SplashScreenInfo
{
    /// <summary>
    /// Only the last two flags have defaults. Unless a caller says otherwise, the QR code keeps its
    /// color and the image is tinted with the font color.
    /// </summary>
    public SplashScreenInfo(string splashScreenImage, string backgroundColor, string fontColor,
                            int animationPositionX, int animationPositionY, string splashScreenName,
                            int qrCodePositionX, int qrCodePositionY, uint qrCodeSize, bool noQrCodeColor = false,
                            bool shouldColorImage = true)
    {
        // No argument is checked here, so the image and colors are stored exactly as passed,
        // including null.
        SplashScreenImage = splashScreenImage;
        BackgroundColor = backgroundColor;
        FontColor = fontColor;
        AnimationPositionX = animationPositionX;
        AnimationPositionY = animationPositionY;
        SplashScreenName = splashScreenName;

        // Positions may be negative. The size is unsigned, so a negative size cannot be passed.
        this.qrCodePositionX = qrCodePositionX;
        this.qrCodePositionY = qrCodePositionY;
        this.qrCodeSize = qrCodeSize;
        this.noQrCodeColor = noQrCodeColor;
        ShouldColorImage = shouldColorImage;
    }

    /// <summary>
    /// Gets or sets the image for the splash screen if applicable
    /// </summary>
    public string? SplashScreenImage { get; set; }

    /// <summary>
    /// Gets or sets the background color for the splash screen
    /// </summary>
    public string BackgroundColor { get; set; }

    /// <summary>
    /// Gets or sets the font color for the splash screen
    /// </summary>
    public string FontColor { get; set; }

    /// <summary>
    /// Animation position in the X axis
    /// </summary>
    public int AnimationPositionX { get; set; }

    /// <summary>
    /// Animation position in the Y axis
    /// </summary>
    public int AnimationPositionY { get; set; }

    /// <summary>
    /// Name of the screen
    /// </summary>
    public string SplashScreenName { get; set; }

    /// <summary>
    /// Gets or sets qr code position x.
    /// </summary>
    public int qrCodePositionX { get; set; }

    /// <summary>
    /// Gets or sets the qr code position y.
    /// </summary>
    public int qrCodePositionY { get; set; }

    /// <summary>
    /// Gets or sets qr code size.
    /// </summary>
    public uint qrCodeSize { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether qr code should have color information.
    /// </summary>
    public bool noQrCodeColor { get; set; }

    /// <summary>
    /// Should the image be colored based on the font color.
    /// </summary>
    public bool ShouldColorImage { get; set; }
}
