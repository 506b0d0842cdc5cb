/*
 * Draws 1920x1080 splash screens with SkiaSharp. Each public Create method fills a solid
 * background, writes a bold heading and a smaller body text into fixed rectangles with word
 * wrapping, and can stamp an icon tinted with the accent colour. AddQrToImage renders a QR code
 * for a quick-connect URL onto a supplied bitmap at a configurable position. All text goes through
 * DrawWrappedText, which picks a typeface, splits the text with WrapText and steps down one line
 * height per line. Colours arrive as strings and are parsed with SKColor.Parse, so an unparsable
 * string fails there.
 */
using QRCoder;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using System.Drawing;

namespace DorviLia.Appliance.Core.Library.Connect.Theme;

public class SplashScreenCreator : ISplashScreenCreator
{
    private readonly string _fontPath;
    private readonly string _calendarIcon;
    private readonly string _selectMeetingIcon;
    private readonly string _qrScanIcon;
    private readonly string _quickConnectAddress;

    /// <summary>
    /// Resolved once, when the class is first used, from the working directory and not the
    /// executable's location.
    /// </summary>
    public static readonly string AssetsBasePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot");

    /// <summary>
    /// Top-left pixel where AddQrToImage draws the QR code; both coordinates default to 0, the
    /// image's corner.
    /// </summary>
    public int QrCodePositionX { get; set; } = default;

    public int QrCodePositionY { get; set; } = default;
    
    /// <summary>
    /// Handed to the QR helper as its size argument.
    /// </summary>
    public uint QrCodeSize { get; set; } = 25;

    public SKBitmap CreateQrSplashScreen(string backgroundColor = "#ffffff", string accentColor = "#000000", bool addIcons = false)
    {
        // Each screen starts from a new bitmap, so the caller owns the returned image; the canvas
        // is disposed at method end while the bitmap stays valid.
        var image = CreateBaseImage(backgroundColor);

        using var canvas = new SKCanvas(image);

        var accent = SKColor.Parse(accentColor);

        // Only the rectangle's left, top and width affect drawing, so a 56-point heading wider
        // than 500 px wraps onto further lines.
        DrawWrappedText(
            canvas,
            "Scan code to start a meeting",
            new SKRect(800, 450, 1300, 600),
            56,
            accent,
            true);

        DrawWrappedText(
            canvas,
            "Scan the QR code and complete the steps shown to start your meeting.",
            new SKRect(800, 600, 1300, 760),
            28,
            accent);

        if (addIcons)
        {
            // Placed at (1250, 450), the top-right of the heading box, at 60 percent of the icon's
            // size.
            DrawTintedIcon(
                canvas,
                _qrScanIcon,
                accentColor,
                x: 1250,
                y: 450,
                scale: 0.60f);
        }

        return image;
    }

    public SKBitmap CreateLogInSplashScreen(string backgroundColor = "#ffffff", string accentColor = "#000000", bool addIcons = false)
    {
        var image = CreateBaseImage(backgroundColor);

        using var canvas = new SKCanvas(image);

        var textColor = SKColor.Parse(accentColor);

        // The heading box ends at 620 while the body starts at 600; the overlap has no effect
        // because the bottom edge is never used.
        DrawWrappedText(
            canvas,
            "Log in to continue",
            new SKRect(600, 400, 1200, 620),
            72,
            textColor,
            true);

        DrawWrappedText(
            canvas,
            "Log in to your Microsoft account to continue",
            new SKRect(600, 600, 1050, 800),
            28,
            textColor);

        if (addIcons)
        {
            DrawTintedIcon(
                canvas,
                _calendarIcon,
                accentColor,
                x: 950,
                y: 375,
                scale: 0.45f);
        }

        return image;
    }

    public SKBitmap CreateSelectMeetingSplashScreen(string backgroundColor = "#ffffff", string accentColor = "#000000", bool addIcons = false)
    {
        var image = CreateBaseImage(backgroundColor);

        using var canvas = new SKCanvas(image);

        var textColor = SKColor.Parse(accentColor);

        DrawWrappedText(
            canvas,
            "Select the meeting you want to join",
            new SKRect(500, 370, 1200, 610),
            66,
            textColor,
            true);

        DrawWrappedText(
            canvas,
            "Use your mobile phone to select the meeting you would like to connect to",
            new SKRect(500, 570, 1050, 800),
            28,
            textColor);

        if (addIcons)
        {
            DrawTintedIcon(
                canvas,
                _selectMeetingIcon,
                accentColor,
                x: 1050,
                y: 345,
                scale: 0.45f);
        }

        return image;
    }

    private static SKBitmap CreateBaseImage(string backgroundColor)
    {
        // Full HD size; every public screen shares this size and the fixed text positions depend
        // on it.
        var image = SkiaBitmapExtensions.CreateSolidColor(1920, 1080, SKColor.Parse(backgroundColor));

        return image;
    }

    public SKBitmap AddQrToImage(SKBitmap img, string callId, string tenantId, bool isStaticMeetings)
    {
        var isStaticMeetingString = isStaticMeetings ? "static-meetings" : "join-choose";

        // The QR bitmap is disposed when the method returns, after it has been drawn onto img.
        using var qr = VeldelorQrCodeHelper.CreateQrCodeAdvancedImage($"https://{_quickConnectAddress}/{isStaticMeetingString}/{callId}/{tenantId}", QrCodeSize, Color.White, Color.Black);

        using var canvas = new SKCanvas(img);

        canvas.DrawBitmap(qr, QrCodePositionX, QrCodePositionY);

        return img;
    }

    /// <summary>
    /// Stacks the message downward from y: the big heading moves y by 160, each small text by 30,
    /// plus an extra 20, so the second small line starts 210 px below the heading's top. y is a
    /// local copy here, so the caller's value is unchanged.
    /// </summary>
    private void AddRetryTextsToImage(int x, int y, SKBitmap splashImage)
    {
        AddBigTextToImage("Failed", x, ref y, splashImage);

        AddSmallTextsToImage("Answer was not accepted, and a new captcha image has been generated.", x, ref y, splashImage);

        y += 20;

        AddSmallTextsToImage("Write the text you see in the new image.", x, ref y, splashImage);
    }

    /// <summary>
    /// Expects a data-URL form such as data:image/png;base64,... and decodes everything after the
    /// first comma. Blank input or a missing comma throws; bad base64 after the comma makes
    /// Convert.FromBase64String throw FormatException.
    /// </summary>
    private static SKBitmap CreateFromBase64(string base64)
    {
        if (string.IsNullOrWhiteSpace(base64))
        {
            throw new Exception("Base64 string for captcha image was empty");
        }

        var startIndex = base64.IndexOf(",");

        if (startIndex == -1)
        {
            throw new Exception("Base64 string for captcha image did not start as expected, did not contain a ',' character.");
        }

        var imageBytes = Convert.FromBase64String(base64[(startIndex + 1)..]);

        var captchaWebImage = SkiaBitmapExtensions.Decode(imageBytes);

        return captchaWebImage;
    }

    /// <summary>
    /// y is passed by ref so consecutive calls stack, and it advances by 160 however many lines the
    /// text wrapped to.
    /// </summary>
    private void AddBigTextToImage(string text, int x, ref int y, SKBitmap splashImage)
    {
        using var canvas = new SKCanvas(splashImage);

        DrawWrappedText(
            canvas,
            text,
            new SKRect(x, y, x + 1200, y + 300),
            140,
            SKColors.White,
            true);

        y += 160;
    }

    /// <summary>
    /// Advances y by 30 even though the box is 75 tall, so wrapped lines can reach the next text's
    /// area.
    /// </summary>
    private void AddSmallTextsToImage(string text, int x, ref int y, SKBitmap splashImage)

    {
        using var canvas = new SKCanvas(splashImage);

        DrawWrappedText(
            canvas,
            text,
            new SKRect(x, y, x + 1200, y + 75),
            24,
            SKColors.White);

        y += 30;
    }

    /// <summary>
    /// Same step of 30 as the small text, although the font is 30 points.
    /// </summary>
    private void AddShortCodeUrlTextToImage(string text, int x, ref int y, SKBitmap splashImage)
    {
        using var canvas = new SKCanvas(splashImage);

        DrawWrappedText(
            canvas,
            text,
            new SKRect(x, y, x + 1200, y + 75),
            30,
            SKColors.White);

        y += 30;
    }

    private void DrawTintedIcon(SKCanvas canvas,
    string path,
    string accentColor,
    float x,
    float y,
    float scale)
    {
        using var originalIcon = SkiaBitmapExtensions.DecodeFile(path);

        // Dimensions are rounded to the nearest pixel; scale 0.45 on a 200x100 icon gives 90x45.
        using var scaled = originalIcon.Resize(
            (int)Math.Round(originalIcon.Width * scale),
            (int)Math.Round(originalIcon.Height * scale));

        // The SrcIn colour filter keeps each pixel's alpha but takes its colour from the accent,
        // so only the icon's shape remains, in the accent colour.
        using var paint = new SKPaint
        {
            IsAntialias = true,
            BlendMode = SKBlendMode.SrcOver,
            ColorFilter = SKColorFilter.CreateBlendMode(
                SKColor.Parse(accentColor),
                SKBlendMode.SrcIn
            )
        };

        canvas.DrawBitmap(scaled, x, y, paint);
    }

    private void DrawWrappedText(
        SKCanvas canvas,
        string text,
        SKRect bounds,
        float fontSize,
        SKColor color,
        bool bold = false)
    {
        using var typeface = CreateTypeface(bold);
        using var font = new SKFont(typeface, fontSize);
        using var paint = CreateTextPaint(color);

        var lines = WrapText(text, font, bounds.Width);
        var metrics = font.Metrics;

        // Skia's ascent is negative, so descent minus ascent is the full line height.
        var lineHeight = metrics.Descent - metrics.Ascent;

        // First baseline sits below the top by the ascent; ascent -50 with a top of 400 gives a
        // baseline of 450.
        float startY = bounds.Top - metrics.Ascent;

        foreach (var line in lines)
        {
            canvas.DrawText(line, bounds.Left, startY, font, paint);
            startY += lineHeight;
        }
    }

    /// <summary>
    /// Centres one bold line in both directions without wrapping; 300 px of text in a box at left 0
    /// and 1000 wide starts at x 350.
    /// </summary>
    private void DrawCenteredText(
        SKCanvas canvas,
        string text,
        SKRect bounds,
        float fontSize,
        SKColor color)
    {
        using var typeface = CreateTypeface(bold: true);
        using var font = new SKFont(typeface, fontSize);
        using var paint = CreateTextPaint(color);

        var textWidth = font.MeasureText(text);

        var metrics = font.Metrics;


        var lineHeight = metrics.Descent - metrics.Ascent;

        var x = bounds.Left + (bounds.Width - textWidth) / 2;
        var y = bounds.Top + (bounds.Height - lineHeight) / 2 - metrics.Ascent;

        canvas.DrawText(
            text,
            x,
            y,
            font,
            paint);
    }

    /// <summary>
    /// If the font file is missing, asks for the default family in bold or normal style; otherwise
    /// the file is loaded as is, so the bold flag only affects the fallback.
    /// </summary>
    private SKTypeface CreateTypeface(bool bold)
    {
        if (!File.Exists(_fontPath))
        {
            return SKTypeface.FromFamilyName(
                        null,
                        bold ? SKFontStyle.Bold : SKFontStyle.Normal)
                        ?? SKTypeface.Default;
        }

        return SKTypeface.FromFile(_fontPath)
                ?? SKTypeface.Default;
    }

    private static SKPaint CreateTextPaint(SKColor color) =>
        new()
        {
            Color = color,
            IsAntialias = true
        };

    /// <summary>
    /// Greedy wrap: words join the current line while the measured line fits maxWidth. A single
    /// word wider than maxWidth still gets its own line and extends past the box. Only spaces
    /// separate words, and empty or all-space text yields no lines.
    /// </summary>
    private static string[] WrapText(
        string text,
        SKFont font,
        float maxWidth)
    {
        var words = text.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries);

        if (words.Length == 0)
            return Array.Empty<string>();

        var lines = new List<string>();
        var currentLine = words[0];

        for (int i = 1; i < words.Length; i++)
        {
            var testLine = currentLine + " " + words[i];

            var width = font.MeasureText(testLine);

            if (width <= maxWidth)
            {
                currentLine = testLine;
            }
            else
            {
                lines.Add(currentLine);
                currentLine = words[i];
            }
        }

        // The line still being built is added after the loop, so one-word text gives exactly one
        // line.
        lines.Add(currentLine);

        return lines.ToArray();
    }
}
