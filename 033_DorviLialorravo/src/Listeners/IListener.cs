/*
 * A listener pairs a subscriber with a fetcher. It starts and stops asynchronously and keeps a
 * settable running flag.
 */
using DorviLia.lorravo.Fetchers;
using DorviLia.lorravo.Processors;
using DorviLia.lorravo.Receivers;
using DorviLia.lorravo.Subscribers;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Listeners
{
	public interface IListener
	{
		ISubscriber Subscriber { get; set; }
		IFetcher Fetcher { get; set; }
		Task Start();
		Task Stop();
		bool IsRunning { get; set; }
	}
}
