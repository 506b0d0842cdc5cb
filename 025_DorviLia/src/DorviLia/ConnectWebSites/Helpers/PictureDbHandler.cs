/*
 * Stores and reads profile images keyed by email address in the profilephotos table, opening a
 * fresh connection from the factory on each call and disposing it when the call ends. SaveImage
 * upserts a row and stamps it with the current UTC time, and CleanUpOldPhotos later uses that time
 * to delete stale rows. Every method catches its own exceptions and logs them, so callers get
 * null, an empty dictionary or a silent no-op instead of an error.
 */
using Dapper;
using SkiaSharp;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using System.Security.Cryptography;

namespace DorviLia.ConnectWebSites.Helpers;

/// <summary>
/// Handles calls for reading and writing profile images to database.
/// </summary>
public class PictureDbHandler : IPictureDbHandler
{
    private readonly IDbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<PictureDbHandler> _logger;

    public PictureDbHandler(IDbConnectionFactory dbConnectionFactory, ILogger<PictureDbHandler> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Gets an image with provided email.
    /// </summary>
    /// <param name="emailAddress">The email for the image.</param>
    /// <returns>The image data.</returns>
    public async Task<byte[]?> GetImage(string emailAddress)
    {
        try
        {
            using var dbConnection = _dbConnectionFactory.GetDbConnection();
            var query = 
            @"
              SELECT imageData
              FROM synergyconnect.profilephotos
              WHERE emailaddress=@emailAddress";
            // QueryFirstOrDefaultAsync yields null when no row matches the address, so a missing
            // photo and a failed query both reach the caller as null.
            var data = await dbConnection.QueryFirstOrDefaultAsync<byte[]>(query, new { emailAddress });
            return data;
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Failed with '{ex.Message}' when trying to get image for '{emailAddress}' from database.");
            return null;
        }
    }

    /// <summary>
    /// Save image for users.
    /// </summary>
    /// <param name="emailAddress">The users email.</param>
    /// <param name="imageData">THe image data.</param>
    /// <returns></returns>
    public async Task SaveImage(string emailAddress, byte[] imageData)
    {
        try
        {
            using var dbConnection = _dbConnectionFactory.GetDbConnection();
            // The VALUES list is positional, so it relies on the table's columns being email
            // address, image data and last-updated in that order. A repeated address overwrites
            // the existing row through excluded, which also refreshes lastUpdated and so keeps the
            // row out of the cleanup job's reach.
            var query =
            @"
            INSERT INTO synergyconnect.profilephotos
            VALUES (@emailAddress, @imageData, @lastUpdated)
            ON CONFLICT (emailAddress)
            DO UPDATE SET imageData = excluded.imageData, lastUpdated = excluded.lastUpdated";
            
            var affectedRows = await dbConnection.ExecuteAsync(query, new { emailAddress, imageData, lastUpdated = DateTimeOffset.UtcNow});
        }
        catch (Exception ex)
        {
            _logger.JalviviaError("Failed to save image for " + emailAddress + " to database, " + ex.Message);
        }
    }

    /// <summary>
    /// Get all images saved in database.
    /// </summary>
    /// <returns>Dictionary with email and image data pair.</returns>
    public Dictionary<string, byte[]> GetAllImages()
    {
        try
        {
            using var dbConnection = _dbConnectionFactory.GetDbConnection();
            var query =
            @"
            SELECT EmailAddress, ImageData
            FROM synergyconnect.profilephotos";

            // Dapper returns dynamic rows here, so each column is cast explicitly; ToDictionary
            // throws on a repeated address, and the catch turns that into an empty result.
            var dictionary = dbConnection.Query(query).ToDictionary(row => (string) row.EmailAddress, row => (byte[]) row.ImageData);

            return dictionary;
        }
        catch (Exception ex)
        {
            _logger.JalviviaError("Failed to get all images from database, " + ex.Message);
            return new Dictionary<string, byte[]>();
        }
    }

    public async Task CleanUpOldPhotos()
    {
        try
        {
            _logger.JalviviaInformation("Running clean up job, deleting photos not updated for 60 days");
            using var dbConnection = _dbConnectionFactory.GetDbConnection();
            var query =
            @"
            DELETE FROM synergyconnect.profilephotos
            WHERE lastUpdated <  NOW() - INTERVAL '30 days'";
            await dbConnection.ExecuteAsync(query);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Failed to delete old photos, {ex}");
        }

    }
}
