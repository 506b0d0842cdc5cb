/*
 * Couples the Graph mailbox message listener and processor, starting and stopping them in
 * listener-then-processor order. Exceptions are not caught here: they reach the caller and leave
 * IsRunning at its previous value.
 */
using DorviLia.lorravo.Listeners;
using DorviLia.lorravo.Processors;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Receivers
{
    public class GraphMailboxMessageReceiver : IReceiver
    {
        public IListener Listener { get; set; }
        public IProcessor Processor { get; set; }
        public bool IsRunning { get; set; }

        public GraphMailboxMessageReceiver( GraphMailboxMessageListener graphMailboxMessageListener, GraphMailboxMessageProcessor graphMailboxMessageProcessor )
        {
            Listener = graphMailboxMessageListener;
            Processor = graphMailboxMessageProcessor;
        }

        public async Task Start()
        {
            // If the listener fails, the processor is not started.
            await Listener.Start();
            await Processor.Start();
            IsRunning = true;
        }

        public async Task Stop()
        {
            await Listener.Stop();
            await Processor.Stop();
            IsRunning = false;
        }
    }
}
