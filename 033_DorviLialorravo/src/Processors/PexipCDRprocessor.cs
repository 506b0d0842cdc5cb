/*
 * A timer fires every ten seconds and, while the "PexipReceiver" entry exists with RunReceiver
 * set, passes CDR events of the Pexip provider to DBoperations.CopyRawToReady. There is no
 * completion flag, so each tick calls Run whether or not the previous call has finished, and
 * copies can overlap. Start creates the token source and timer; Stop halts and disposes the timer,
 * then cancels the token.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database;
using DorviLia.lorravo.Models;

namespace DorviLia.lorravo.Processors;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class PexipCDRprocessor : IProcessor
{
    private readonly ILogger<PexipCDRprocessor> _logger;
    private Config Config { get; }
    private Timer Timer;
    private DBoperations DBoperations;
    private TimeSpan StartTimeSpan = TimeSpan.Zero;
    private TimeSpan RepeatInterval = TimeSpan.FromSeconds(10);
    private RawData RawData;
    private CancellationTokenSource CancellationTokenSource;

    public bool IsRunning { get; set; }
    
    public PexipCDRprocessor(
        IConfig<Config> config,
        DBoperations dbOperations,
        ILogger<PexipCDRprocessor> logger
    )
    {
        Config = (Config)config;
        DBoperations = dbOperations;
        RawData = new RawData();
        _logger = logger;

    }

    /// <summary>
    /// A missing key leaves ReceiverConfig null, which is handled the same as RunReceiver being
    /// false.
    /// </summary>
    private async Task Run()
     {
        Config.Hosting.ReceiverManagement.ReceiversList.TryGetValue("PexipReceiver",
             out var ReceiverConfig);

         if (ReceiverConfig == null || !ReceiverConfig.RunReceiver)
         {
             return;
         }
         
         await DBoperations.CopyRawToReady(RawData.EventKind.CDR, RawData.ProviderKind.Pexip, CancellationTokenSource.Token);

     }

     public Task Start()
    {
         CancellationTokenSource = new CancellationTokenSource();
         // The async lambda returns to the timer at its first await, so a new tick can start Run
         // while an earlier Run is still copying.
         Timer = new Timer(async t =>
         {
             await Run();
         }, null, StartTimeSpan, RepeatInterval);
         IsRunning = true;
         _logger.JalviviaInformation("Pexip processor is started");
         return Task.CompletedTask;
     }

     public Task Stop()
     {
         if (Timer != null)
         {
             // Passing -1 for both due time and period disables the timer before it is disposed.
             Timer.Change(-1, -1);
             Timer.Dispose();
         }

         // Throws if Start never ran, because the token source is created only there.
         CancellationTokenSource.Cancel();
         IsRunning = false;
         _logger.JalviviaInformation("Pexip processor is stopped");
         return Task.CompletedTask;
     }
}
