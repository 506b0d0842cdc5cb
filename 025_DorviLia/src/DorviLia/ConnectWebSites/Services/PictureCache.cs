using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using DorviLia.ConnectWebSites.Helpers;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Services;

/// <summary>
/// Two-tier lookup: memory first, then the database. Both tiers are keyed by the Base64 SHA-384
/// hash of the e-mail address, never by the address itself.
/// </summary>
public class PictureCache(
    IMemoryCache memoryCache,
    IPictureDbHandler pictureDbHandler,
    ILogger<PictureCache> logger)
    : IPictureCache
{
    private const int _cacheDurationHours = 24;

    /// <summary>
    /// Get an image for a emailaddress
    /// </summary>
    /// <param name="emailAddress"> Email address of a participant </param>
    /// <returns> Profile picture bytes </returns>
    public async Task<byte[]> GetImage(string emailAddress)
    {
        string emailHashed = Convert.ToBase64String(SHA384.HashData(Encoding.UTF8.GetBytes(emailAddress)));
        // Try to get image from cache
        if (memoryCache.TryGetValue(emailHashed, out byte[]? localImage))
            if (localImage != null)
            {
                logger.JalviviaDebug($"Found image for '{emailAddress}' in cache");
                return localImage;
            }

        // Else get image from DB and add it to cache.

        var fetchedImage = await pictureDbHandler.GetImage(emailHashed);
        // A null or zero-length database result both count as no picture, and the method returns
        // null.
        if (fetchedImage != null)
            if (fetchedImage.Length > 0)
            {
                logger.JalviviaDebug($"Found image for '{emailAddress}' in DB, adding to cache");
                // With sliding expiration, an entry survives as long as it is read at least once
                // every 24 hours.
                memoryCache.Set(emailHashed, fetchedImage,
                    new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromHours(_cacheDurationHours) });
                return fetchedImage;
            }

        logger.JalviviaDebug($"Was no image for '{emailAddress}'.");
        return null;
    }

    /// <summary>
    /// Save an image to the cache for an email address.
    /// </summary>
    public async Task SaveImage(string emailAddress, byte[] image)
    {
        string emailHashed = Convert.ToBase64String(SHA384.HashData(Encoding.UTF8.GetBytes(emailAddress)));

        // Unlike entries loaded in GetImage, entries stored here and in SyncWithDb are set with no
        // expiration.
        memoryCache.Set(emailHashed, image);
        await pictureDbHandler.SaveImage(emailHashed, image);
    }

    /// <summary>
    /// Sync the cache to the DB
    /// </summary>
    public void SyncWithDb()
    {
        // Keys from the database are already hashed, so they are stored as they are.
        var images = pictureDbHandler.GetAllImages();

        foreach (var image in images)
        {
            memoryCache.Set(image.Key, image.Value);
        }
    }
}
