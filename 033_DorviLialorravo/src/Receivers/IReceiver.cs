/*
 * A receiver joins a listener to a processor. It starts and stops asynchronously and exposes a
 * running flag.
 */
using DorviLia.lorravo.Listeners;
using DorviLia.lorravo.Processors;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Receivers;

public interface IReceiver
{
    IListener Listener { get; set; }
    IProcessor Processor { get; set; }
    Task Start();
    Task Stop();
    bool IsRunning { get; set; }
}
