/*
 * Wraps a Graph mailbox message fetcher as a listener: Start and Stop forward to the fetcher and
 * track IsRunning, while Subscriber is never assigned and stays null.
 */
using DorviLia.lorravo.Fetchers;
using DorviLia.lorravo.Subscribers;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Listeners
{
    public class GraphMailboxMessageListener : IListener
    {
        public ISubscriber Subscriber { get; set; }
        public IFetcher Fetcher { get; set; }
        public bool IsRunning { get; set; }


        public GraphMailboxMessageListener(GraphMailboxMessageFetcher graphMailboxMessageFetcher)
        {
            Fetcher = graphMailboxMessageFetcher;
        }

       
        public async Task Start()
        {
            await Fetcher.Start();
            IsRunning = true;
        }

        public async Task Stop()
        {
            // Unlike the Cisco listener, this calls Fetcher.Stop without checking IsRunning first.
            await Fetcher.Stop();
            IsRunning = false;
        }
    }


}
