/*
 * A timer fires once a second and, while the "CiscoEndpointsReceiver" entry exists with
 * RunReceiver set, passes the Live, EndpointSensorData and EndpointCDR events of the CiscoEndpoint
 * provider to DBoperations.CopyRawToReady in turn. A completion flag makes ticks that arrive while
 * a pass is still running do nothing. Start creates the cancellation token source that every copy
 * uses and that Stop cancels, so Start must come first.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database;
using DorviLia.lorravo.Models;

namespace DorviLia.lorravo.Processors;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class CiscoEndpointsProcessor : IProcessor
{
    private readonly ILogger<CiscoEndpointsProcessor> _logger;
    /// <summary>
    /// Cleared when a pass begins and set again only after the third copy; the timer callback skips
    /// its tick while this is false.
    /// </summary>
    private bool ProcLoopIsCompletedAction;
    private Config Config { get; }
    private DBoperations DBoperations;
    /// <summary>
    /// Zero due time makes the first tick fire as soon as the timer is created.
    /// </summary>
    private TimeSpan StartTimeSpan = TimeSpan.Zero;
    private TimeSpan RepeatInterval = TimeSpan.FromSeconds(1);
    private Timer ProcTimer;
    private CancellationTokenSource CancellationTokenSource;
    public bool IsRunning {
        get; 
        set;
    } 
    

    public CiscoEndpointsProcessor(    
        IConfig<Config> config,
        DBoperations dbOperations,
        ILogger<CiscoEndpointsProcessor> logger
        )
    {
        Config = (Config)config;
        DBoperations = dbOperations;
        _logger = logger;
    }

    private async Task ProcessingLoop()
    {
         ProcLoopIsCompletedAction = false;
        
         // TryGetValue leaves ReceiverConfig null when the key is absent, and the next check
         // treats that the same as a disabled receiver.
         Config.Hosting.ReceiverManagement.ReceiversList.TryGetValue("CiscoEndpointsReceiver",
             out var ReceiverConfig);

          if (ReceiverConfig == null || !ReceiverConfig.RunReceiver)
         {
             return;
         }

         // Each copy is awaited before the next begins, and all three share the token that Stop
         // cancels.
         await DBoperations.CopyRawToReady(RawData.EventKind.Live, RawData.ProviderKind.CiscoEndpoint, 
             CancellationTokenSource.Token);
         await DBoperations.CopyRawToReady(RawData.EventKind.EndpointSensorData, RawData.ProviderKind.CiscoEndpoint, 
             CancellationTokenSource.Token);
         await DBoperations.CopyRawToReady(RawData.EventKind.EndpointCDR, RawData.ProviderKind.CiscoEndpoint, 
             CancellationTokenSource.Token);
         
         ProcLoopIsCompletedAction = true;
    }

    public async Task Start()
    {
        await Task.Run(() =>
        {
            CancellationTokenSource = new CancellationTokenSource();
            // Set true before the timer exists because its first tick is due immediately and must
            // be allowed to run a pass.
            ProcLoopIsCompletedAction = true;
            ProcTimer = new Timer(async t =>
            {
                if (ProcLoopIsCompletedAction)
                {
                    await ProcessingLoop();
                }
            }, null, StartTimeSpan, RepeatInterval);
            IsRunning = true;
            _logger.JalviviaInformation("Cisco end-points processor is started");
        });
    }

    public async Task Stop()
    {
        if (ProcTimer !=null)
        {
            // Disposing the timer stops further ticks; a pass already in progress is not awaited
            // here.
            await ProcTimer.DisposeAsync();
        }

        // Throws if Start never ran, since the token source is only created there.
        CancellationTokenSource.Cancel();
        IsRunning = false;
        _logger.JalviviaInformation("Cisco end-points processor is stopped");
    }
}
