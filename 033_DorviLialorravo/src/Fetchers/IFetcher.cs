/*
 * A disposable fetcher that starts and stops asynchronously, with a settable running flag.
 */
using DorviLia.lorravo.Models;
using System;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Fetchers
{
	public interface IFetcher: IDisposable
	{
		Task Start();
		Task Stop();
		public bool IsRunning { get; set; }
	}
}
