/*
 * Builds QR code images for a URL as SkiaSharp bitmaps or as PNG bytes. CreateQrCodeAdvancedImage
 * fills in defaults and produces PNG bytes, either from the branded generator or from QRCoder with
 * plain colors. It then decodes those bytes and stretches them to a square of fixedSize pixels.
 * CreateQrCodeAdvanced always takes the plain path and encodes the result as PNG.
 */
using System.Drawing;
using QRCoder;
using SkiaSharp;

namespace DorviLia.Appliance.Core.Library.Helpers.Images;

public static class VeldelorQrCodeHelper
{
    /// <summary>
    /// When usePretty is set, the background and foreground colors are ignored; the branded
    /// generator's style, the optional logo and a fixed caption are used instead.
    /// </summary>
    public static SkiaSharp.SKBitmap CreateQrCodeAdvancedImage(
        string fullUrl,
        uint? fixedSize = null,
        Color? background = null,
        Color? foreground = null,
        bool usePretty = false, string? customLogoPath = null)
    {
        // With the defaults the result is a 300 by 300 image in black on white.
        fixedSize ??= 300;
        background ??= Color.White;
        foreground ??= Color.Black;
        
        // Generate initial QR code
        var qrCodeBytes = usePretty
            ? new BrandedQrCodeGenerator(new QRCodeStyle()
            {
                ReverseBottomColors = true,
            }).GenerateQrCodeBytes(fullUrl, customLogoPath, "Scan to Engage")
            : CreateQrCodeWithColor(fullUrl, background.Value, foreground.Value);
        
        // Resize the QR code to fixed size
        return ResizeQrCode(qrCodeBytes, fixedSize.Value, fixedSize.Value);
    }
    
    /// <summary>
    /// Always uses the plain path. The bytes are PNG at quality 100, from ToByteArray's defaults,
    /// and the bitmap is disposed once encoded.
    /// </summary>
    public static byte[] CreateQrCodeAdvanced(
        string fullUrl,
        uint? fixedSize = null,
        Color? background = null,
        Color? foreground = null)
    {
        using var skiaImage = CreateQrCodeAdvancedImage(fullUrl, fixedSize, background, foreground);
        return skiaImage.ToByteArray();
    }

    // Helper method to generate QR code with custom colors
    private static byte[] CreateQrCodeWithColor(string fullUrl, Color background, Color foreground)
    {
        using var qrCodeGenerator = new QRCodeGenerator();
        // Error correction level Q lets a code stay readable with roughly a quarter of it damaged.
        using var qrCodeData = qrCodeGenerator.CreateQrCode(fullUrl, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrCodeData);
        // Draws 7 pixels per module; the final argument makes QRCoder draw the quiet-zone border.
        return qrCode.GetGraphic(7, foreground, background, true);
    }

    // Helper method to resize QR code
    private static SKBitmap ResizeQrCode(byte[] qrCodeBytes, uint newWidth, uint newHeight)
    {
        using var resizedBitmap = SkiaBitmapExtensions.Decode(qrCodeBytes);
        // Resize stretches the image to the exact size given, so non-square input is distorted,
        // and a size above int.MaxValue overflows in the cast. The decoded bitmap is disposed
        // here, while the returned one belongs to the caller.
        return resizedBitmap.Resize((int)newWidth, (int)newHeight);
    }
}
