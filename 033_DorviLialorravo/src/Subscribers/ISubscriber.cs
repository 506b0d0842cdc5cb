/*
 * A disposable subscriber that only starts and stops asynchronously.
 */
using DorviLia.lorravo.Listeners;
using System;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Subscribers
{
	public interface ISubscriber: IDisposable
	{
		Task Start();
		Task Stop();
	}
}
