/*
 * A timer fires every five seconds and, while the "GraphMailboxMessageReceiver" entry exists with
 * RunReceiver set, passes MailMessage events of the Mailbox provider to
 * DBoperations.CopyRawToReady. A flag cleared at the start of a pass and set after the copy makes
 * ticks that overlap a running pass do nothing. Start creates the token source that Stop cancels,
 * so Start must be called first.
 */
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database;
using DorviLia.lorravo.Models;

namespace DorviLia.lorravo.Processors;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class GraphMailboxMessageProcessor : IProcessor
{
    private Config Config;
    private DBoperations DBoperations;
    private TimeSpan StartTimeSpan = TimeSpan.Zero;
    private TimeSpan RepeatInterval = TimeSpan.FromSeconds(5);
    private bool ProcLoopIsCompletedAction;
    private Timer ProcTimer;
    private CancellationTokenSource CancellationTokenSource;
    public bool IsRunning {
            get; 
            set;
    }     
    
    public GraphMailboxMessageProcessor(
        IConfig<Config> config,
        DBoperations dbOperations
    )
    {
        Config = (Config)config;
        DBoperations = dbOperations;
    }

    public Task Start()
    {
        CancellationTokenSource = new CancellationTokenSource();
        IsRunning = true;
        // Must be true before the timer is built, because the zero due time fires the first tick
        // at once.
        ProcLoopIsCompletedAction = true;
        ProcTimer = new Timer(async t =>
        {
            if (ProcLoopIsCompletedAction)
            {
                await ProcessingLoop();
            }
        }, null, StartTimeSpan, RepeatInterval);
        return Task.CompletedTask;
    }

    public Task Stop()
    {
        // Only requests cancellation of the copy's token and clears IsRunning; the timer created
        // in Start is left as it is.
        CancellationTokenSource.Cancel();
        IsRunning = false;
        return Task.CompletedTask;
    }

    private async Task ProcessingLoop()
    {
        ProcLoopIsCompletedAction = false;
      
        Config.Hosting.ReceiverManagement.ReceiversList.TryGetValue("GraphMailboxMessageReceiver",
            out var ReceiverConfig);

        if (ReceiverConfig == null || !ReceiverConfig.RunReceiver)
        {
            return;
        }

        // The flag is restored only after this await, so a copy taking twelve seconds makes the
        // ticks at five and ten seconds skip.
        await DBoperations.CopyRawToReady(RawData.EventKind.MailMessage, RawData.ProviderKind.Mailbox,
            CancellationTokenSource.Token);
        ProcLoopIsCompletedAction = true;
    }
}
