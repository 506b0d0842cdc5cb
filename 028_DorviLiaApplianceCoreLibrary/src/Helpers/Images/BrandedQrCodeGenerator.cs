using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;
using QRCoder;
using DorviLia.Appliance.Core.Library.Helpers;

namespace DorviLia.Appliance.Core.Library.Helpers.Images;

/// <summary>
/// Provides functionality to generate branded QR codes with customizable styling.
/// </summary>
public class BrandedQrCodeGenerator
{
    private readonly QRCodeStyle _style;

    /// <summary>
    /// Initializes a new instance of the <see cref="BrandedQrCodeGenerator"/> class with default styling.
    /// </summary>
    public BrandedQrCodeGenerator() : this(new QRCodeStyle())
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BrandedQrCodeGenerator"/> class with the specified styling.
    /// </summary>
    /// <param name="style">The style configuration for QR code generation.</param>
    public BrandedQrCodeGenerator(QRCodeStyle style)
    {
        // A null style throws at once, so the drawing methods read _style without checks.
        _style = style ?? throw new ArgumentNullException(nameof(style));
    }

    /// <summary>
    /// Generates a branded QR code and saves it to the specified path.
    /// </summary>
    /// <param name="data">The data to encode in the QR code.</param>
    /// <param name="outputPath">The file path where the QR code will be saved.</param>
    /// <param name="logoPath">Optional path to a logo image to embed in the QR code center.</param>
    /// <param name="labelText">Optional label text to display at the bottom of the QR code.</param>
    /// <returns>Returns the full file path of the saved QR code.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="data"/> is null or whitespace.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="outputPath"/> is invalid or not rooted.</exception>
    public string GenerateQrCode(string data, string outputPath, string logoPath = null, string labelText = null)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            throw new ArgumentException("Data cannot be null, empty, or whitespace", nameof(data));
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Output path cannot be null, empty, or whitespace", nameof(outputPath));
        }

        // This is checked before the code is built, so a relative path fails without rendering
        // anything.
        if (!FilepathsHelper.IsFilepathFullAndRooted(outputPath))
        {
            throw new ArgumentException("GenerateQrCode: Invalid file path. Path is either not rooted or fully qualified. " + outputPath);
        }

        using (var qrGenerator = new QRCodeGenerator())
        using (var qrCodeData = qrGenerator.CreateQrCode(data, QRCodeGenerator.ECCLevel.H, true))
        {
            var qrCode = qrCodeData.ModuleMatrix;
            // The matrix is square, so its row count is also the column count.
            int modules = qrCode.Count;

            var dimensions = CalculateDimensions(modules);

            using (var surface = SKSurface.Create(new SKImageInfo(dimensions.CanvasWidth, dimensions.CanvasHeight, SKColorType.Rgba8888, SKAlphaType.Premul)))
            {
                var canvas = surface.Canvas;
                // Clearing to transparent keeps the padding and the area around the shadow
                // see-through in the PNG.
                canvas.Clear(SKColors.Transparent);

                // Order matters: the shadow goes under the card, the border and modules go on the
                // card, then the logo plate covers the modules, and the label comes last.
                DrawShadow(canvas, dimensions);
                DrawCard(canvas, dimensions);
                DrawCardBorder(canvas, dimensions);
                DrawQrCode(canvas, qrCode, dimensions);

                // A missing logo file is skipped silently; one that cannot be decoded is skipped
                // inside DrawLogo.
                if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
                {
                    DrawLogo(canvas, logoPath, dimensions);
                }

                if (!string.IsNullOrEmpty(labelText))
                {
                    DrawLabel(canvas, labelText, dimensions);
                }

                // Missing parent folders are created. An existing file at outputPath is
                // overwritten by FileMode.Create.
                var directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (var image = surface.Snapshot())
                using (var data2 = image.Encode(SKEncodedImageFormat.Png, 100))
                using (var stream = File.Open(outputPath, FileMode.Create, FileAccess.Write))
                {
                    data2.SaveTo(stream);
                    // The using blocks dispose the stream before control returns, so the file is
                    // complete when the caller gets the path.
                    return Path.GetFullPath(outputPath);
                }
            }
        }
    }

    /// <summary>
    /// Generates a branded QR code and returns it as a byte array in PNG format.
    /// </summary>
    /// <param name="data">The data to encode in the QR code.</param>
    /// <param name="logoPath">Optional path to a logo image to embed in the QR code center.</param>
    /// <param name="labelText">Optional label text to display at the bottom of the QR code.</param>
    /// <returns>A byte array containing the PNG image data of the QR code.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="data"/> is null or whitespace.</exception>
    public byte[] GenerateQrCodeBytes(string data, string logoPath = null, string labelText = null)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            throw new ArgumentException("Data cannot be null, empty, or whitespace", nameof(data));
        }

        // The image is disposed here; only the encoded bytes leave this method.
        using (var image = GenerateQrCodeImage(data, logoPath, labelText))
        using (var quality = image.Encode(SKEncodedImageFormat.Png, 100))
        {
            return quality.ToArray();
        }
    }

    /// <summary>
    /// Generates a branded QR code as an <see cref="SKImage"/> object.
    /// </summary>
    /// <param name="data">The data to encode in the QR code.</param>
    /// <param name="logoPath">Optional path to a logo image to embed in the QR code center.</param>
    /// <param name="labelText">Optional label text to display at the bottom of the QR code.</param>
    /// <returns>An <see cref="SKImage"/> containing the generated branded QR code.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="data"/> is null or whitespace.</exception>
    public SKImage GenerateQrCodeImage(string data, string logoPath = null, string labelText = null)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            throw new ArgumentException("Data cannot be null, empty, or whitespace", nameof(data));
        }

        using (var qrGenerator = new QRCodeGenerator())
        using (var qrCodeData = qrGenerator.CreateQrCode(data, QRCodeGenerator.ECCLevel.H, true))
        {
            var qrCode = qrCodeData.ModuleMatrix;
            int modules = qrCode.Count;

            var dimensions = CalculateDimensions(modules);

            using (var surface = SKSurface.Create(new SKImageInfo(dimensions.CanvasWidth, dimensions.CanvasHeight, SKColorType.Rgba8888, SKAlphaType.Premul)))
            {
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.Transparent);

                // This drawing sequence repeats the one in GenerateQrCode, so a change to one must
                // be made in both.
                DrawShadow(canvas, dimensions);
                DrawCard(canvas, dimensions);
                DrawCardBorder(canvas, dimensions);
                DrawQrCode(canvas, qrCode, dimensions);

                if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
                {
                    DrawLogo(canvas, logoPath, dimensions);
                }

                if (!string.IsNullOrEmpty(labelText))
                {
                    DrawLabel(canvas, labelText, dimensions);
                }

                // The snapshot outlives the surface. The caller owns the returned image and must
                // dispose it.
                return surface.Snapshot();
            }
        }
    }

    /// <summary>
    /// Calculates the dimensions for the QR code based on the number of modules.
    /// </summary>
    /// <param name="modules">The number of QR code modules (dots in the grid).</param>
    /// <returns>A <see cref="QrDimensions"/> object containing all calculated dimensions.</returns>
    private QrDimensions CalculateDimensions(int modules)
    {
        // The radius is capped at 35% of a module so modules stay rounded squares; half the module
        // size would turn them into circles. With defaults: min(6, 16 × 0.35 = 5.6) = 5.6.
        float radius = Math.Min(_style.ModuleRadius, _style.PixelsPerModule * 0.35f);
        // This is the full QR area including the quiet zone on both sides. With defaults and 25
        // modules: (25 + 2 × 4) × 16 = 528 px.
        int quietZonePixels = (modules + _style.QuietZoneModules * 2) * _style.PixelsPerModule;
        int qrPixels = quietZonePixels;

        int cardWidth = qrPixels;
        // With defaults the card is 528 + 120 = 648 px high.
        int cardHeight = qrPixels + _style.TextAreaHeight;
        // Padding goes on both sides, but the shadow offset only once, on the right and bottom; a
        // fractional offset is truncated. With defaults: 528 + 10 + 10 = 548 px wide and 648 + 20
        // = 668 px high.
        int canvasWidth = cardWidth + _style.OuterPadding * 2 + (int)_style.ShadowOffset;
        int canvasHeight = cardHeight + _style.OuterPadding * 2 + (int)_style.ShadowOffset;

        // This is the card's top-left corner; DrawQrCode adds the quiet zone per module.
        int qrLeft = _style.OuterPadding;
        int qrTop = _style.OuterPadding;

        return new QrDimensions
        {
            Modules = modules,
            ModuleRadius = radius,
            QrPixels = qrPixels,
            CardWidth = cardWidth,
            CardHeight = cardHeight,
            CanvasWidth = canvasWidth,
            CanvasHeight = canvasHeight,
            QrLeft = qrLeft,
            QrTop = qrTop
        };
    }

    /// <summary>
    /// Draws a soft shadow effect behind the QR card.
    /// </summary>
    /// <param name="canvas">The canvas to draw on.</param>
    /// <param name="dimensions">The calculated dimensions of the QR code.</param>
    private void DrawShadow(SKCanvas canvas, QrDimensions dimensions)
    {
        // Black at alpha 35 of 255 with a blur sigma of 8, placed ShadowOffset down and right of
        // the card.
        using (var shadowPaint = new SKPaint
        {
            Color = new SKColor(0, 0, 0, 35),
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 8)
        })
        {
            var shadowRect = new SKRoundRect(
                new SKRect(
                    _style.OuterPadding + _style.ShadowOffset,
                    _style.OuterPadding + _style.ShadowOffset,
                    _style.OuterPadding + dimensions.CardWidth + _style.ShadowOffset,
                    _style.OuterPadding + dimensions.CardHeight + _style.ShadowOffset),
                _style.CardCornerRadius,
                _style.CardCornerRadius);

            canvas.DrawRoundRect(shadowRect, shadowPaint);
        }
    }

    /// <summary>
    /// Draws the background card with rounded corners.
    /// </summary>
    /// <param name="canvas">The canvas to draw on.</param>
    /// <param name="dimensions">The calculated dimensions of the QR code.</param>
    private void DrawCard(SKCanvas canvas, QrDimensions dimensions)
    {
        // The upper part takes BackgroundColor and the text area takes PrimaryColor; DrawLabel
        // swaps the text colour to match.
        if (_style.ReverseBottomColors)
        {
            var qrRect = new SKRect(
                _style.OuterPadding,
                _style.OuterPadding,
                _style.OuterPadding + dimensions.CardWidth,
                _style.OuterPadding + dimensions.QrPixels);

            using (var paint = new SKPaint
            {
                Color = _style.BackgroundColor,
                IsAntialias = true
            })
            using (var path = new SKPath())
            {
                path.AddRoundRect(qrRect, _style.CardCornerRadius, _style.CardCornerRadius);
                // This rectangle squares off the bottom corners so the two halves meet without a
                // notch; only the card's outer corners stay rounded.
                path.AddRect(new SKRect(qrRect.Left, qrRect.Bottom - _style.CardCornerRadius, qrRect.Right, qrRect.Bottom));
                canvas.DrawPath(path, paint);
            }

            var textRect = new SKRect(
                _style.OuterPadding,
                _style.OuterPadding + dimensions.QrPixels,
                _style.OuterPadding + dimensions.CardWidth,
                _style.OuterPadding + dimensions.CardHeight);

            using (var paint = new SKPaint
            {
                Color = _style.PrimaryColor,
                IsAntialias = true
            })
            using (var path = new SKPath())
            {
                path.AddRoundRect(textRect, _style.CardCornerRadius, _style.CardCornerRadius);
                // This squares off the top corners of the text area where it meets the upper part.
                path.AddRect(new SKRect(textRect.Left, textRect.Top, textRect.Right, textRect.Top + _style.CardCornerRadius));
                canvas.DrawPath(path, paint);
            }
        }
        else
        {
            // One rounded card in BackgroundColor spans both the QR area and the text area.
            var rect = new SKRoundRect(
                new SKRect(
                    _style.OuterPadding,
                    _style.OuterPadding,
                    _style.OuterPadding + dimensions.CardWidth,
                    _style.OuterPadding + dimensions.CardHeight),
                _style.CardCornerRadius,
                _style.CardCornerRadius);

            using (var paint = new SKPaint
            {
                Color = _style.BackgroundColor,
                IsAntialias = true
            })
            {
                canvas.DrawRoundRect(rect, paint);
            }
        }
    }

    /// <summary>
    /// Draws the card border.
    /// </summary>
    /// <param name="canvas">The canvas to draw on.</param>
    /// <param name="dimensions">The calculated dimensions of the QR code.</param>
    private void DrawCardBorder(SKCanvas canvas, QrDimensions dimensions)
    {
        using (var borderPaint = new SKPaint
        {
            Color = _style.PrimaryColor,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = _style.CardBorderWidth
        })
        {
            // Strokes are centred on the path, so insetting by half the width keeps the whole
            // border inside the card. A 3 px width gives a 1.5 px inset.
            float inset = _style.CardBorderWidth / 2f;
            var borderRect = new SKRoundRect(
                new SKRect(
                    _style.OuterPadding + inset,
                    _style.OuterPadding + inset,
                    _style.OuterPadding + dimensions.CardWidth - inset,
                    _style.OuterPadding + dimensions.CardHeight - inset),
                _style.CardCornerRadius,
                _style.CardCornerRadius);

            canvas.DrawRoundRect(borderRect, borderPaint);
        }
    }

    /// <summary>
    /// Draws the QR code pattern with rounded modules.
    /// </summary>
    /// <param name="canvas">The canvas to draw on.</param>
    /// <param name="matrix">The QR code module matrix.</param>
    /// <param name="dimensions">The calculated dimensions of the QR code.</param>
    private void DrawQrCode(SKCanvas canvas, List<BitArray> matrix, QrDimensions dimensions)
    {
        using (var paint = new SKPaint
        {
            Color = _style.PrimaryColor,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        })
        {
            // Every row must hold at least Modules bits. Only dark modules are drawn; light ones
            // show the card.
            for (int row = 0; row < dimensions.Modules; row++)
            {
                var bits = matrix[row];
                for (int col = 0; col < dimensions.Modules; col++)
                {
                    if (!bits[col]) continue;

                    // With defaults, column 0 lands at 5 + 4 × 16 = 69 px, which leaves the quiet
                    // zone in the card colour.
                    int x = dimensions.QrLeft + (col + _style.QuietZoneModules) * _style.PixelsPerModule;
                    int y = dimensions.QrTop + (row + _style.QuietZoneModules) * _style.PixelsPerModule;

                    var rect = new SKRoundRect(
                        new SKRect(x, y, x + _style.PixelsPerModule, y + _style.PixelsPerModule),
                        dimensions.ModuleRadius,
                        dimensions.ModuleRadius);

                    canvas.DrawRoundRect(rect, paint);
                }
            }
        }
    }

    /// <summary>
    /// Draws the logo image in the center of the QR code.
    /// </summary>
    /// <param name="canvas">The canvas to draw on.</param>
    /// <param name="logoPath">The file path to the logo image.</param>
    /// <param name="dimensions">The calculated dimensions of the QR code.</param>
    private void DrawLogo(SKCanvas canvas, string logoPath, QrDimensions dimensions)
    {
        try
        {
            // Any read or decode failure ends in the empty catch, so the code is rendered without
            // a logo instead of failing.
            using (var logoData = SKData.Create(logoPath))
            using (var logoImage = SKImage.FromEncodedData(logoData))
            {
                // Undecodable data gives null here.
                if (logoImage == null) return;

                // Worked example with a 528 px QR area and a 200 × 200 logo: the box is 528 ×
                // 0.225 = 118.8, the scale is 0.594, and the logo is drawn 118.8 − 14 = 104.8 px
                // per side. Its left edge is 5 + (528 − 104.8) / 2 = 216.6.
                float logoSize = dimensions.QrPixels * _style.LogoSizeRatio;
                float scale = Math.Min(logoSize / logoImage.Width, logoSize / logoImage.Height);
                float logoWidth = logoImage.Width * scale - 14;
                float logoHeight = logoImage.Height * scale - 14;

                float logoLeft = dimensions.QrLeft + (dimensions.QrPixels - logoWidth) / 2f;
                float logoTop = dimensions.QrTop + (dimensions.QrPixels - logoHeight) / 2f;

                // The plate adds LogoPlatePadding on each side (104.8 + 24 = 128.8 px) and hides
                // the modules beneath it.
                var plateRect = new SKRoundRect(
                    new SKRect(
                        logoLeft - _style.LogoPlatePadding,
                        logoTop - _style.LogoPlatePadding,
                        logoLeft + logoWidth + _style.LogoPlatePadding,
                        logoTop + logoHeight + _style.LogoPlatePadding),
                    _style.LogoPlateRadius,
                    _style.LogoPlateRadius);

                // The plate is always white, whatever BackgroundColor is.
                using (var platePaint = new SKPaint
                {
                    Color = SKColors.White,
                    IsAntialias = true
                })
                {
                    canvas.DrawRoundRect(plateRect, platePaint);
                }

                using (var plateBorderPaint = new SKPaint
                {
                    Color = _style.PrimaryColor,
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 1f
                })
                {
                    canvas.DrawRoundRect(plateRect, plateBorderPaint);
                }

                canvas.DrawImage(logoImage, new SKRect(logoLeft, logoTop, logoLeft + logoWidth, logoTop + logoHeight));
            }
        }
        catch
        {
            // If logo loading fails, continue without it (best-effort)
        }
    }

    /// <summary>
    /// Draws the label text at the bottom of the QR code.
    /// </summary>
    /// <param name="canvas">The canvas to draw on.</param>
    /// <param name="labelText">The text to display.</param>
    /// <param name="dimensions">The calculated dimensions of the QR code.</param>
    private void DrawLabel(SKCanvas canvas, string labelText, QrDimensions dimensions)
    {
        // Arial Bold is used, falling back to the default typeface if the lookup returns null.
        using (var typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold)
            ?? SKTypeface.Default)
        using (var font = new SKFont(typeface, _style.FontSize))
        {
            // This matches the fill chosen in DrawCard so the label contrasts with the text area.
            var textColor = _style.ReverseBottomColors ? _style.BackgroundColor : _style.PrimaryColor;
            using (var textPaint = new SKPaint
            {
                IsAntialias = true,
                Color = textColor
            })
            {
                // The baseline sits 60 px below the QR area, halfway down the default 120 px text
                // area. The label is neither wrapped nor scaled, so a long one runs past the card
                // edges.
                float textY = dimensions.QrTop + dimensions.QrPixels + 60;
                // With defaults the label is centred at 548 / 2 − 10 = 264 px, while the card's
                // own centre is 5 + 528 / 2 = 269 px.
                canvas.DrawText(labelText, dimensions.CanvasWidth / 2f - 10, textY, SKTextAlign.Center, font, textPaint);
            }
        }
    }

    /// <summary>
    /// Internal class holding calculated QR code dimensions.
    /// </summary>
    private class QrDimensions
    {
        public int Modules { get; set; }
        public float ModuleRadius { get; set; }
        /// <summary>
        /// This includes the quiet zone on both sides.
        /// </summary>
        public int QrPixels { get; set; }
        public int CardWidth { get; set; }
        public int CardHeight { get; set; }
        public int CanvasWidth { get; set; }
        public int CanvasHeight { get; set; }
        /// <summary>
        /// This is the card's left edge, not the first module.
        /// </summary>
        public int QrLeft { get; set; }
        public int QrTop { get; set; }
    }
}

/// <summary>
/// Configuration class for QR code styling and appearance.
/// </summary>
public class QRCodeStyle
{
    /// <summary>
    /// Gets or sets whether to reverse the bottom text area colors
    /// </summary>
    public bool ReverseBottomColors { get; set; } = false;

    /// <summary>
    /// Gets or sets the primary color used for QR code modules and text.
    /// </summary>
    public SKColor PrimaryColor { get; set; } = SKColor.Parse("#000000");

    /// <summary>
    /// Gets or sets the background color of the QR code card.
    /// </summary>
    public SKColor BackgroundColor { get; set; } = SKColors.White;

    /// <summary>
    /// Gets or sets the number of pixels each QR code module occupies.
    /// </summary>
    public int PixelsPerModule { get; set; } = 16;

    /// <summary>
    /// Gets or sets the quiet zone size in modules around the QR code.
    /// </summary>
    public int QuietZoneModules { get; set; } = 4;

    /// <summary>
    /// Gets or sets the height reserved for text below the QR code in pixels.
    /// </summary>
    public int TextAreaHeight { get; set; } = 120;

    /// <summary>
    /// Gets or sets the corner radius of the QR card in pixels.
    /// </summary>
    public int CardCornerRadius { get; set; } = 24;

    /// <summary>
    /// Gets or sets the shadow offset for the card shadow.
    /// </summary>
    public float ShadowOffset { get; set; } = 10f;

    /// <summary>
    /// Gets or sets the width of the card border in pixels.
    /// </summary>
    public float CardBorderWidth { get; set; } = 3f;

    /// <summary>
    /// Gets or sets the padding around the entire QR card in pixels.
    /// </summary>
    public int OuterPadding { get; set; } = 5;

    /// <summary>
    /// Gets or sets the corner radius of individual QR modules.
    /// </summary>
    public float ModuleRadius { get; set; } = 6f;

    /// <summary>
    /// Gets or sets the font size for label text.
    /// </summary>
    public float FontSize { get; set; } = 48f;

    /// <summary>
    /// Gets or sets the font family name for label text.
    /// </summary>
    public string FontFamily { get; set; } = "Rift";

    /// <summary>
    /// Gets or sets the size of the logo relative to QR code dimensions.
    /// </summary>
    public float LogoSizeRatio { get; set; } = 0.225f;

    /// <summary>
    /// Gets or sets the padding around the logo plate in pixels.
    /// </summary>
    public float LogoPlatePadding { get; set; } = 12f;

    /// <summary>
    /// Gets or sets the corner radius of the logo plate in pixels.
    /// </summary>
    public float LogoPlateRadius { get; set; } = 16f;
}
