/*
 * Declares one asynchronous operation that sends a CallJoinDetails value.
 */
using DorviLia.ConnectWebSites.Models;

namespace DorviLia.ConnectWebSites.Publishers
{
    public interface ICallJoinDetailsPublisher
    {
        Task SendCallJoinDetails(CallJoinDetails callJoinDetails);
    }
}
