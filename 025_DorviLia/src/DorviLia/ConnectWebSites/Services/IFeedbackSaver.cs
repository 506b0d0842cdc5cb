/*
 * Declares saving an integer rating and a comment for a call activity.
 */
namespace DorviLia.ConnectWebSites.Services
{
    public interface IFeedbackSaver
    {
        Task Save(int rating, string gatewayCallActivity, string comment);
    }
}
