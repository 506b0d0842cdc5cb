
/*
 * Saves a call rating and comment through the registry, swallowing any exception the save raises
 * so callers never see a failure.
 */
namespace DorviLia.ConnectWebSites.Services
{
    public class FeedbackSaver(IRatingFeedbackRegistry registry) : IFeedbackSaver
    {
        public async Task Save(int rating, string gatewayCallActivity, string comment)
        {
            try
            {
                await registry.SaveToDbAsync(rating, gatewayCallActivity, comment);
            }
            catch
            {
            }
        }
    }
}
