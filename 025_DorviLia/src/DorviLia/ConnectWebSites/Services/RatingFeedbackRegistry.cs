/*
 * Stores star-rating feedback for calls in a feedback table and reads back how many rows carry
 * each rating. Each method opens its own connection from the factory and disposes it on exit. Any
 * failure is logged and then rethrown, so callers still see the original exception.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Services;

public class RatingFeedbackRegistry(IDbConnectionFactory dbConnectionFactory, ILogger<RatingFeedbackRegistry> logger) : IRatingFeedbackRegistry
{
    public async Task SaveToDbAsync(int rating, string gatewayCallActivityId, string comment)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;

            using var db = dbConnectionFactory.GetDbConnection();
            const string sql = @"
                    INSERT INTO synergyconnect.feedback (Rating, GatewayCallActivityId, Comment, CreatedAt)
                    VALUES (@Rating, @GatewayCallActivityId, @Comment, @CreatedAt);
                ";
            
            // One row is inserted per call. There is no duplicate check, so saving twice for the
            // same activity id stores two rows.
            await db.ExecuteAsync(sql,
                     new
                     {
                         Rating = rating,
                         GatewayCallActivityId = gatewayCallActivityId,
                         Comment = comment,
                         CreatedAt = DateTime.UtcNow
                     });

        }
        catch (Exception e)
        {
            logger.JalviviaError($"Failed to save feedback for GatewayCallActivityId: '{gatewayCallActivityId}' to database: {e.Message}");
            throw;
        }
    }

    public async Task<Dictionary<Stars, int>> GetRatingCountsAsync()
    {
        try
        {
            using var db = dbConnectionFactory.GetDbConnection();
            
            const string sql = @"
                    SELECT Rating, COUNT(*) as Count
                    FROM synergyconnect.feedback
                    GROUP BY Rating;
                ";
            
            // Dapper maps the two selected columns by position into the tuple's Rating and Count.
            var result = await db.QueryAsync<(int Rating, int Count)>(sql);
            // All six Stars keys start at 0, so ratings with no rows still appear in the result.
            // For example, if only two distinct ratings are stored, those two keys get their
            // counts and the other four stay 0.
            var dictionary = new Dictionary<Stars, int>
            {
                { Stars.NO_STARS, 0 }, { Stars.ONE_STAR, 0 }, { Stars.TWO_STARS, 0 }, { Stars.THREE_STARS, 0 }, 
                { Stars.FOUR_STARS, 0 }, { Stars.FIVE_STARS, 0 }
            };
            foreach (var (rating, count) in result)
            {
                // The stored integer is cast to Stars and overwrites that key's zero. A value that
                // matches none of the six keys adds its own entry.
                dictionary[(Stars)rating] = count;
            }

            return dictionary;
        }
        catch (Exception e)
        {
            logger.JalviviaError($"Failed to get rating counts from database: {e.Message}");
            throw;
        }
    }
}
