/*
 * Declares storing call ratings and counting them per star level; Stars names the levels zero
 * through five in order.
 */
namespace DorviLia.ConnectWebSites.Services
{
    public enum Stars
    {
        NO_STARS,
        ONE_STAR,
        TWO_STARS,
        THREE_STARS,
        FOUR_STARS,
        FIVE_STARS
    }

    public interface IRatingFeedbackRegistry
    {
        Task SaveToDbAsync(int rating, string gatewayCallActivity, string comment);
        Task<Dictionary<Stars, int>> GetRatingCountsAsync();
    }
}
