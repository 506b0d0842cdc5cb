using System;
using System.IO;
using SkiaSharp;

namespace DorviLia.Appliance.Core.Library.Helpers.Images;

public static class SkiaBitmapExtensions
{
    /// <summary>
    /// Only JPEG, PNG and GIF are recognised, by their leading bytes. Anything else, including an
    /// empty array, gets application/octet-stream. Each length check comes before indexing, so
    /// short arrays never go out of range.
    /// </summary>
    public static string GetMimeType(byte[] bytes)
	{
		// JPG: FF D8 FF
		if (bytes.Length >= 3 &&
			bytes[0] == 0xFF &&
			bytes[1] == 0xD8 &&
			bytes[2] == 0xFF)
		{
			return "image/jpeg";
		}

		// PNG: 89 50 4E 47 0D 0A 1A 0A
		if (bytes.Length >= 8 &&
			bytes[0] == 0x89 &&
			bytes[1] == 0x50 &&
			bytes[2] == 0x4E &&
			bytes[3] == 0x47 &&
			bytes[4] == 0x0D &&
			bytes[5] == 0x0A &&
			bytes[6] == 0x1A &&
			bytes[7] == 0x0A)
		{
			return "image/png";
		}

		// GIF: GIF87a or GIF89a
		if (bytes.Length >= 6)
		{
			var header = System.Text.Encoding.ASCII.GetString(bytes, 0, 6);
			if (header == "GIF87a" || header == "GIF89a")
				return "image/gif";
		}

		// Default binary
		return "application/octet-stream";
	}

    /// <summary>
    /// Convert image bytes to a Blazor virtual image
    /// var imageUrl = SkiaBitmapExtensions.ToDataUri(bytes);
    /// </summary>
    public static string ToDataUri(byte[] bytes)
    {
		// Returns a virtual image that Blazor can use
       return $"data:{GetMimeType(bytes)};base64,{Convert.ToBase64String(bytes)}";
    }
	
    /// <summary>
    /// Decode from raw byte array.
    /// </summary>
    public static SKBitmap Decode(this byte[] bytes)
    {
        // The bytes are copied into native memory, so the caller may reuse the array once this
        // returns.
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data) ?? throw new InvalidOperationException("Unable to decode image data.");
        return SKBitmap.Decode(codec) ?? throw new InvalidOperationException("Unable to decode image data.");
    }

    /// <summary>
    /// Decode from Stream.
    /// </summary>
    public static SKBitmap Decode(Stream stream)
    {
        // Passing false leaves the caller's stream open when the wrapper is disposed. The caller
        // still owns the stream.
        using var managed = new SKManagedStream(stream, false);
        using var codec = SKCodec.Create(managed) ?? throw new InvalidOperationException("Unable to decode image stream.");
        return SKBitmap.Decode(codec) ?? throw new InvalidOperationException("Unable to decode image stream.");
    }

    /// <summary>
    /// Decode from file path.
    /// </summary>
    public static SKBitmap DecodeFile(string path)
    {
        // The file is closed here, because Decode(Stream) does not close the stream it is given.
        using var fs = File.OpenRead(path);
        return Decode(fs);
    }

    /// <summary>
    /// Create an RGBA8888 bitmap filled with a single color.
    /// </summary>
    public static SKBitmap CreateSolidColor(int width, int height, SKColor color)
    {
        var bmp = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(color);
        return bmp;
    }

    public static SKBitmap CloneBitmap(this SKBitmap bitmap) =>
        bitmap.Copy() ?? throw new InvalidOperationException("Unable to clone bitmap.");

    /// <summary>
    /// Encode to byte array (PNG default).
    /// </summary>
    public static byte[] ToByteArray(this SKBitmap bitmap, SKEncodedImageFormat format = SKEncodedImageFormat.Png, int quality = 100)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, quality);
        // If encoding fails, this returns an empty array rather than null. A data URI built from
        // it then has an empty payload and the octet-stream type.
        return data?.ToArray() ?? Array.Empty<byte>();
    }

    /// <summary>
    /// Encode to base64 string.
    /// </summary>
    public static string ToBase64(this SKBitmap bitmap, SKEncodedImageFormat format = SKEncodedImageFormat.Png, int quality = 100) =>
        Convert.ToBase64String(bitmap.ToByteArray(format, quality));

    /// <summary>
    /// Convert bitmap to a Blazor virtual image
    /// var imageUrl = bitmap.ToDataUri();
    /// </summary>
    public static string ToDataUri(this SKBitmap bitmap, SKEncodedImageFormat format = SKEncodedImageFormat.Png, int quality = 100)
    {
        var bytes = bitmap.ToByteArray(format, quality);
        return ToDataUri(bytes);
    }

    /// <summary>
    /// Resize bitmap to exact width/height with high-quality filtering.
    /// </summary>
    public static SKBitmap Resize(this SKBitmap bitmap, int width, int height)
    {
        // The output is always Rgba8888 premultiplied, whatever the source format. The source is
        // stretched to fill width by height, so the aspect ratio is kept only if the caller passes
        // matching sizes. The caller owns the new bitmap.
        var resized = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(resized);
        using var image = SKImage.FromBitmap(bitmap);

        // Force canvas to be transparent
        canvas.Clear(SKColors.Transparent);

        // Draw without a paint so the source RGBA is kept
        canvas.DrawImage(
            image,
            new SKRect(0, 0, width, height),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear),
            paint: null
        );

        return resized;
    }

    /// <summary>
    /// Resize preserving aspect ratio. Provide either targetWidth or targetHeight.
    /// </summary>
    public static SKBitmap ResizePreservingAspect(
        this SKBitmap bitmap,
        int? targetWidth = null,
        int? targetHeight = null)
    {
        // Exactly one target must be given. The other side is derived from the source ratio.
        if ((targetWidth == null && targetHeight == null) ||
            (targetWidth != null && targetHeight != null))
            throw new ArgumentException("Specify either targetWidth OR targetHeight, not both or neither.");

        if (targetWidth != null)
        {
            // For example, an 800x600 source with targetWidth 400 gives height round(600 * 0.5) =
            // 300. Math.Round rounds halves to even, so 2.5 becomes 2.
            int height = (int)Math.Round(bitmap.Height * (targetWidth.Value / (double)bitmap.Width));
            return bitmap.Resize(targetWidth.Value, height);
        }
        else
        {
            int width = (int)Math.Round(bitmap.Width * (targetHeight!.Value / (double)bitmap.Height));
            return bitmap.Resize(width, targetHeight.Value);
        }
    }
}
