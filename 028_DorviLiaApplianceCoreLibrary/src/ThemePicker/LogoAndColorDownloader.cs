/*
 * Builds a theme from an email address. It takes the domain, searches for "<domain> logo", and
 * tries the image URLs in order until one downloads and decodes. It then returns that image as
 * base64 PNG with three hex colors. The colors come from counting opaque pixels and keeping colors
 * above 1% of them, at most twenty. Colors within distance 50 of a stronger one are dropped, and
 * the result is padded to three with up to two non-black/white colors, then white-like,
 * black-like, or placeholder white, black and gray. LogoAndColorDownloaderQueue is the shared work
 * queue that the background service drains.
 */
using System.Collections.Concurrent;
using Google.Apis.CustomSearchAPI.v1;
using Google.Apis.CustomSearchAPI.v1.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using Microsoft.Extensions.Configuration;
using DorviLia.Appliance.Core.Library.Helpers.Images;

namespace DorviLia.Appliance.Core.Library.ThemePicker;

public class LogoAndColorDownloader
{
    /// <summary>
    /// The counter is never reset, since a success returns at once, so it counts total failures.
    /// With five URLs where the first three fail, the fourth is never tried and the loop throws.
    /// </summary>
    private const int MAX_CONSECUTIVE_FAILURES = 3;

    private readonly ILogger<LogoAndColorDownloader> _logger;
    private readonly IGoogleSearchLogo _googleSearchLogo;
    private readonly IImageDownloader _imageDownloader;
    /// <summary>
    /// Read once at construction; when unset, GetColorsAndLogo returns null without searching.
    /// </summary>
    private string searchKey;

    public LogoAndColorDownloader(ILogger<LogoAndColorDownloader> logger, IGoogleSearchLogo googleSearchLogo, IImageDownloader imageDownloader)
    {
        _logger = logger;
        _googleSearchLogo = googleSearchLogo;
        _imageDownloader = imageDownloader;
        searchKey = Environment.GetEnvironmentVariable("GOOGLE_SEARCH_API_KEY");
    }

    public async Task<LogoAndColorsResult> GetColorsAndLogo(string inputEmail)
    {
        if(string.IsNullOrEmpty(searchKey))
        {
            return null;
        }

        var indexOfAmpersand = inputEmail.LastIndexOf('@');
        if (indexOfAmpersand == -1 || indexOfAmpersand == inputEmail.Length - 1)
        {
            throw new Exception("Invalid email address");
        }

        var domain = inputEmail.Substring(indexOfAmpersand + 1);
        
        _logger.JalviviaInformation("Finding colors and logo for {domain}", [domain]);
        
        // Do a search for the logo in the google search engine for the domain
        var searchTerm = $"{domain} logo";
        var imageUrls = await _googleSearchLogo.SearchLogo(searchTerm);
        
        if (imageUrls == null || !imageUrls.Any())
        {
            throw new InvalidOperationException("No logo images found");
        }

        _logger.JalviviaDebug("Found possible logo images, now attempting to download");
        
        // Iterate through all URLs until one succeeds
        int consecutiveFailures = 0;
        int index = 1;
        
        foreach (var url in imageUrls)
        {
            // The check runs before each URL, so if exactly three URLs all fail, the loop ends and
            // the general "could not be downloaded" exception is thrown instead.
            if (consecutiveFailures >= MAX_CONSECUTIVE_FAILURES)
            {
                throw new InvalidOperationException($"Reached maximum consecutive failures ({MAX_CONSECUTIVE_FAILURES})");
            }
            
            _logger.JalviviaDebug("Attempting to process image {index}/{imageUrls.Count}: {url}", [index, imageUrls.Count, url]);
            
            try
            {
                var imageBytes = await _imageDownloader.DownloadImage(url);
                _logger.JalviviaDebug("Successfully downloaded image data ({Size} bytes)", [imageBytes.Length]);
                
                // Get top 3 colors
                var topThreeColors = await FindTopThreeColorsAsHex(imageBytes);
                // The same bytes are decoded a second time here to produce the PNG.
                var firstBase64Image = GetLogoImage(imageBytes);
                
                // FindTopThreeColorsAsHex always returns a three-element array, so the indexes 0
                // to 2 are present.
                return new LogoAndColorsResult
                {
                    Colors = (topThreeColors[0], topThreeColors[1], topThreeColors[2]),
                    Base64Image = firstBase64Image
                };
            }
            catch (Exception ex)
            {
                consecutiveFailures++;
                _logger.JalviviaWarning("Failed to process image {index}. Trying next. Error: {error}", [index, ex.Message]);
            }
            
            index++;
        }
        
        throw new InvalidOperationException("No logo images could be downloaded successfully");
    }

    /// <summary>
    /// Decodes the bytes, re-encodes them as PNG at quality 100 and returns base64. Any decode or
    /// encode failure is rethrown as a plain Exception with the inner exception's text.
    /// </summary>
    public string GetLogoImage(byte[] imageBytes)
    {
        try
        {
            using var bitmap = imageBytes.Decode();
            var png = bitmap.ToByteArray(SKEncodedImageFormat.Png, 100);
            return Convert.ToBase64String(png);
        }
        catch (Exception ex)
        {
            throw new Exception($"An error occurred loading image: {ex}");
        }
    }
    
    

    public async Task<string[]> FindTopThreeColorsAsHex(byte[] imageBytes)
    {
        var colors = await FindTopThreeColors(imageBytes);
                
                // Convert SkiaSharp colors to hex format for frontend
                var colorStrings = new string[3];
                
                // Only the first space-separated token, "#RRGGBB", is kept from each "#RRGGBB
                // count: N" string.
                for (int i = 0; i < Math.Min(colors.Length, 3); i++)
                {
                    // Parse color from string like "#RRGGBB count: X"
                    var colorParts = colors[i].Split(' ');
                    colorStrings[i] = colorParts[0]; // Just the hex part
                }
                
                // Fill remaining slots if needed
                for (int i = colors.Length; i < 3; i++)
                {
                    // This loop runs only when fewer than three strings came back, filling the
                    // slots in the order white, black, gray.
                    colorStrings[i] = i == 0 ? "#FFFFFF" : i == 1 ? "#000000" : "#808080";
                }
                
                return colorStrings;
    }
    public async Task<string[]> FindTopThreeColors(byte[] imageBytes)
    {
        // The per-pixel scan runs on a thread-pool thread via Task.Run.
        return await Task.Run(() =>
        {
            var colorCounts = new Dictionary<uint, int>();
            
            using (var bitmap = imageBytes.Decode())
            {
                // Count color occurrences
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        var pixel = bitmap.GetPixel(x, y);
                        var r = pixel.Red;
                        var g = pixel.Green;
                        var b = pixel.Blue;
                        
                        // Skip transparent pixels
                        if (pixel.Alpha != 0)
                        {
                            // Packs the channels into one 24-bit key, e.g. (0x12, 0x34, 0x56)
                            // becomes 0x123456. Partly transparent pixels count as their RGB,
                            // since only alpha 0 is skipped.
                            var rgb = (uint)((r << 16) | (g << 8) | b);
                            if (colorCounts.ContainsKey(rgb))
                                colorCounts[rgb]++;
                            else
                                colorCounts.Add(rgb, 1);
                        }
                    }
                }
                
                // Calculate total pixels for percentage calculation
                var totalPixels = colorCounts.Values.Sum();
                
                // Group similar colors and find top 3 after grouping
                var groupedColors = colorCounts
                    .OrderByDescending(pair => pair.Value)
                    .Where(pair => (double)pair.Value / totalPixels * 100 > 1.0) // Only consider colors with more than 1% contribution
                    .Take(20) // Take top 20 for grouping
                    .Select(pair => 
                    {
                        var rgb = pair.Key;
                        var r = (byte)((rgb >> 16) & 0xFF);
                        var g = (byte)((rgb >> 8) & 0xFF);
                        var b = (byte)(rgb & 0xFF);
                        return ((r, g, b), pair.Value);
                    })
                    .ToList();
                
                // Group similar colors
                var threshold = 50; // RGB distance threshold
                // Colors within distance 50 of an earlier kept color are dropped and their counts
                // are not merged. For example, (200,0,0) with 500 and (220,20,0) with 300 are
                // about 28.3 apart, so only the first is kept, with count 500.
                var finalGroupedColors = GroupSimilarColors(groupedColors, threshold);
                
                // Ensure we have at least 3 colors, add white/black if not well represented
                var result = EnsureThreeColors(finalGroupedColors)
                    .Select(colorGroup => $"#{colorGroup.Item1.R:X2}{colorGroup.Item1.G:X2}{colorGroup.Item1.B:X2} count: {colorGroup.Item2}")
                    .ToArray();
                
                // Entries keep the EnsureThreeColors order, each formatted as "#RRGGBB count: N"
                // with uppercase hex.
                return result;
            }
        });
    }

/// <summary>
/// Because the input is ordered by descending count, the most frequent color of each cluster
/// becomes its representative. A color is compared only against colors already kept, not against
/// ones that were dropped.
/// </summary>
private List<((int R, int G, int B), int)> GroupSimilarColors(List<((byte r, byte g, byte b), int count)> colorCounts, int threshold)
    {
        var groupedColors = new List<((int R, int G, int B), int)>();
        
        foreach (var colorCount in colorCounts)
        {
            var r = colorCount.Item1.r;
            var g = colorCount.Item1.g;
            var b = colorCount.Item1.b;
            var count = colorCount.Item2;
            
            bool foundSimilar = false;
            
            // Check if this color is similar to any existing group
            foreach (var existingGroup in groupedColors)
            {
                var existingR = existingGroup.Item1.R;
                var existingG = existingGroup.Item1.G;
                var existingB = existingGroup.Item1.B;
                
                var distance = GetRGBDistance((r, g, b), (existingR, existingG, existingB));
                
                if (distance < threshold)
                {
                    foundSimilar = true;
                    break;
                }
            }
            
            // If not similar to any existing group, add as new group
            if (!foundSimilar)
            {
                groupedColors.Add(((r, g, b), count));
            }
        }
        
        return groupedColors;
    }

    /// <summary>
    /// Classifies each group as white-like, black-like or other, testing white first, using an
    /// inclusive distance of 100 to pure white or black. It always returns exactly three entries.
    /// For example, with only (250,250,250) and (10,10,10), the result is those two followed by
    /// gray (128,128,128).
    /// </summary>
    private List<((int R, int G, int B), int)> EnsureThreeColors(List<((int R, int G, int B), int)> groupedColors)
    {
        var result = new List<((int R, int G, int B), int)>();
        
        // Separate black/white from other colors
        var nonBlackWhiteColors = new List<((int R, int G, int B), int)>();
        var whiteColors = new List<((int R, int G, int B), int)>();
        var blackColors = new List<((int R, int G, int B), int)>();
        
        foreach (var colorGroup in groupedColors)
        {
            if (IsWhiteLikeColor(colorGroup.Item1))
            {
                whiteColors.Add(colorGroup);
            }
            else if (IsBlackLikeColor(colorGroup.Item1))
            {
                blackColors.Add(colorGroup);
            }
            else
            {
                nonBlackWhiteColors.Add(colorGroup);
            }
        }
        
        // Take up to 2 non-black/white colors first
        foreach (var colorGroup in nonBlackWhiteColors.Take(2))
        {
            result.Add(colorGroup);
        }
        
        // If we don't have 3 colors yet, prioritize white, then black
        if (result.Count < 3 && whiteColors.Any())
        {
            // The first white-like entry is the most frequent, since the input order is kept.
            result.Add(whiteColors.First());
        }
        
        if (result.Count < 3 && blackColors.Any())
        {
            result.Add(blackColors.First());
        }
        
        // If we still don't have 3 colors, add white/black if not already present
        if (result.Count < 3)
        {
            // Placeholders added below carry a count of 0, which shows up in the "count:" text.
            var hasWhiteOrSimilar = HasWhiteOrSimilarColor(result);
            var hasBlackOrSimilar = HasBlackOrSimilarColor(result);
            
            for (int i = result.Count; i < 3; i++)
            {
                if (!hasWhiteOrSimilar)
                {
                    result.Add(((255, 255, 255), 0));
                    hasWhiteOrSimilar = true;
                }
                else if (!hasBlackOrSimilar)
                {
                    result.Add(((0, 0, 0), 0));
                    hasBlackOrSimilar = true;
                }
                else
                {
                    result.Add(((128, 128, 128), 0)); // Gray as fallback
                }
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Returns true if any color lies within an inclusive distance of 100 of the given RGB.
    /// </summary>
    private bool IsSimilar(List<((int R, int G, int B), int)> colors, (int R, int G, int B) rgb)
    {
        foreach (var color in colors)
        {
            var existingRgb = color.Item1;
            var distance = GetRGBDistance(existingRgb, rgb);
            
            // If colors are similar (high threshold for white/black detection)
            if (distance <= 100) // High threshold for white/black detection
            {
                return true;
            }
        }
        
        return false;
    }
    
    private bool HasWhiteOrSimilarColor(List<((int R, int G, int B), int)> colors)
    {
        return IsSimilar(colors, (255, 255, 255));
    }
    
    private bool HasBlackOrSimilarColor(List<((int R, int G, int B), int)> colors)
    {
        return IsSimilar(colors, (0, 0, 0));
    }

    private bool IsSimilarColor((int R, int G, int B) color, (int R, int G, int B) rgb)
    {
        return GetRGBDistance(color, rgb) <= 100;
    }
    
    private bool IsWhiteLikeColor((int R, int G, int B) color)
    {
        return IsSimilarColor(color, (255, 255, 255));
    }
    
    private bool IsBlackLikeColor((int R, int G, int B) color)
    {
        return IsSimilarColor(color, (0, 0, 0));
    }

/// <summary>
/// Plain Euclidean distance in RGB space; it ranges from 0 to about 441.7 (pure black to pure
/// white).
/// </summary>
private double GetRGBDistance((int R, int G, int B) color1, (int R, int G, int B) color2)
    {
        var dr = color1.R - color2.R;
        var dg = color1.G - color2.G;
        var db = color1.B - color2.B;
        return Math.Sqrt(dr * dr + dg * dg + db * db);
    }
}

/// <summary>
/// A ConcurrentQueue, so producers and the service's loop can enqueue and dequeue from different
/// threads.
/// </summary>
public class LogoAndColorDownloaderQueue : ConcurrentQueue<EmailAndTenantID>
{
    
}
