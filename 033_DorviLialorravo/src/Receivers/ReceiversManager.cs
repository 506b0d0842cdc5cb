/*
 * Owns every IReceiver registered in the container and starts or stops them, their listeners and
 * their processors by name. Receivers are keyed by runtime class name, so names in the
 * ReceiversList config must match class names such as CiscoEndpointsReceiver. Construction gathers
 * the receivers and starts all configured ones, and the public Start and Stop methods go through
 * the same per-name helpers. Each single-name method catches and logs its own exceptions, so batch
 * methods keep going past a failing receiver.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.ConfigManagement;

namespace DorviLia.lorravo.Receivers;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class ReceiversManager : IReceiversManager
{
    private readonly ILogger<ReceiversManager> _logger;
    /// <summary>
    /// Filled once in the constructor; nothing here adds or removes entries, so the set of
    /// receivers is fixed for the manager's lifetime.
    /// </summary>
    private Dictionary<string, IReceiver> Receivers;

    private Config Config
    {
        get;
    }

    public ReceiversManager(
        IServiceProvider serviceProvider,
        IConfig<Config> config,
        ILogger<ReceiversManager> logger)
    {
        // ToDictionary throws if two registered receivers share a class name, which would fail
        // construction of the manager.
        Receivers = serviceProvider.GetServices<IReceiver>().ToDictionary(
            x => x.GetType().Name.ToString(),
            y => y);
        Config = (Config)config;
        _logger = logger;

        // Resolving the manager starts collection; a config change later stops and starts it again.
        Start();
    }
    
    /// <summary>
    /// A running receiver is stopped before being started again, so a call restarts it rather than
    /// starting it twice.
    /// </summary>
    private async Task SimpleReceiverStart(IReceiver receiver, string receiverName)
    {
        if (receiver.IsRunning)
        {
            await receiver.Stop();
            await receiver.Start();
        }
        else
        {
            await receiver.Start();
        }
    }

    private async Task SimpleReceiverStop(IReceiver receiver, string receiverName)
    {
        if (receiver.IsRunning)
        {
            await receiver.Stop();
        }
    }

    public async Task StartReceiver(string receiverName, bool lastInList = false)
    {
        try
        {
            Receivers.TryGetValue(receiverName, out var receiver);
            if (receiver == null)
            {
                _logger.JalviviaError("Configured receiver " + receiverName + " does not exists in the application!");
                return;
            }

            // With sequential start enabled and the receiver last in the configured order, the
            // delay begins before the start, so the wait overlaps it; with
            // ReceiversStartIntervalSeconds = 5 the call returns no sooner than 5000 ms after it
            // began. Otherwise Start is called directly, without the running check.
            if (Config.Hosting.ReceiverManagement.StartReceiversSequentially & lastInList)
            {
                var delayTask = Task.Delay(Config.Hosting.ReceiverManagement.ReceiversStartIntervalSeconds * 1000);
                await SimpleReceiverStart(receiver, receiverName);
                await delayTask;
            }
            else
            {
                await receiver.Start();
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaError($"Could not start single receiver, {e}");
        }
    }

    public async Task StartMultipleReceivers(List<string> receiversNamesToRun = null)
    {
        // OrderBy sorts ascending by Priority and is stable, and the query is re-run each time it
        // is enumerated, including every Last() call below.
        var orderedDictOfConfiguredReceivers = Config.Hosting.ReceiverManagement.ReceiversList
            .OrderBy(entry => entry.Value.Priority);

        try
        {
            foreach (var receiverConfig in orderedDictOfConfiguredReceivers)
            {
                // Disabled or negative-priority entries are actively stopped, not just skipped.
                if (receiverConfig.Value.Priority < 0 || !receiverConfig.Value.RunReceiver)
                {
                    _logger.JalviviaInformation($"Not starting listener: {receiverConfig.Key} as config set to Priority: {receiverConfig.Value.Priority} and RunListener: {receiverConfig.Value.RunReceiver}");
                    await StopReceiver(receiverConfig.Key);
                    continue;
                }
                
                if (receiversNamesToRun == null)
                {
                    // The returned task is not awaited, so receivers start concurrently and the
                    // loop does not wait for them. For priorities A = 1, B = 2, C = -1 the order
                    // is C, A, B: C is stopped, A starts with lastInList false and B with true.
                    StartReceiver(receiverConfig.Key, receiverConfig.Key.Equals(orderedDictOfConfiguredReceivers.Last().Key));
                    continue;
                }

                // With a name list given, only configured, enabled names in that list are started;
                // listed names absent from config are ignored.
                if (receiversNamesToRun.Contains(receiverConfig.Key))
                {
                    StartReceiver(receiverConfig.Key, receiverConfig.Key.Equals(orderedDictOfConfiguredReceivers.Last().Key));
                }
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning($"Could not start multiple receivers, {e}");
        }
    }

    /// <summary>
    /// Failures inside StartMultipleReceivers are logged there and not rethrown, so the started
    /// message is written even if some receivers failed.
    /// </summary>
    private async Task StartAllReceivers()
    {
        try
        {
            await StartMultipleReceivers();
            _logger.JalviviaInformation("Started all receivers ...");
        }
        catch (Exception e)
        {
            _logger.JalviviaError($"Could not start all receivers {e}");
        }
    }

    public async Task StopReceiver(string receiverName)
    {
        try
        {
            Receivers.TryGetValue(receiverName, out var receiver);

            if (receiver == null)
            {
                _logger.JalviviaError("Receiver with the name " + receiverName + " does not exists!");
                return;
            }

            await SimpleReceiverStop(receiver, receiverName);
        }
        catch (Exception e)
        {
            _logger.JalviviaError($"Could not stop single receiver {receiverName}, {e}");
        }
    }

    public async Task StopMultipleReceivers(List<string> receiversNames = null)
    {
        try
        {
            // A given list stops exactly those names; with no list every registered receiver is
            // stopped, including ones not in config.
            if (receiversNames != null)
            {
                foreach (var receiverName in receiversNames)
                {
                    // Each stop is awaited, so receivers stop one after another.
                    await StopReceiver(receiverName);
                }

                return;
            }

            foreach (var receiver in Receivers)
            {
                await StopReceiver(receiver.Key);
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning($"Could not stop multiple receivers, {e}");
        }
    }

    private async Task StopAllReceivers()
    {
        try
        {
            await StopMultipleReceivers();
            _logger.JalviviaInformation("Stopped all receivers ...");
        }
        catch (Exception e)
        {
            _logger.JalviviaInformation($"Could not stop all receivers {e}");
        }
    }

    public async Task StopReceiverWithLowestPriority()
    {
        var orderedDictOfConfiguredReceivers = Config.Hosting.ReceiverManagement.ReceiversList
            .OrderBy(entry => entry.Value.Priority);
        // The ascending sort makes Last() the entry with the largest Priority number, which this
        // method treats as the lowest priority.
        var lowestPriorityReceiver = orderedDictOfConfiguredReceivers.Last();

        try
        {
            // A key with no registered receiver leaves receiver null, and the resulting exception
            // is caught and logged below.
            Receivers.TryGetValue(lowestPriorityReceiver.Key, out var receiver);
            await SimpleReceiverStop(receiver, lowestPriorityReceiver.Key);
        }
        catch (Exception e)
        {
            _logger.JalviviaError($"Could not stop lowest priority receiver with name {lowestPriorityReceiver.Key}!, {e}");
        } 
    }
    
    public async Task StartReceiverListener(string receiverName)
    {
        // A missing name leaves managedReceiver null, and the null access inside the try is caught
        // and logged.
        Receivers.TryGetValue(receiverName, out var managedReceiver);

        try
        {
            // Only a stopped listener is started, so repeated calls do not restart it, unlike
            // SimpleReceiverStart for receivers.
            if (!managedReceiver.Listener.IsRunning)
            {
                await managedReceiver.Listener.Start();
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Could not start the listener for the receiver " + receiverName);
        }
    }

    public void StartMultipleReceiversListeners(List<string> receiversNames = null)
    {
        try
        {
            if (receiversNames != null)
            {
                foreach (var receiverName in receiversNames)
                {
                    // Listener starts are not awaited, so they run concurrently; failures are
                    // logged inside StartReceiverListener.
                    StartReceiverListener(receiverName);
                }

                return;
            }

            foreach (var receiver in Receivers)
            {
                StartReceiverListener(receiver.Key);
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning($"Could not stop multiple receivers' listeners, {e}");
        }  
    }

    public void StartAllReceiversListeners()
    {
        StartMultipleReceiversListeners();
    }

    public async Task StopReceiverListener(string receiverName)
    {
        Receivers.TryGetValue(receiverName, out var receiver);

        try
        {
            if (receiver.Listener.IsRunning)
            {
                await receiver.Listener.Stop();
            }
        }
        catch (Exception)
        {
            _logger.JalviviaError("Could not stop the listener for the receiver "+receiverName);
        }
    }
    
    public async Task StopMultipleReceiversListeners(List<string> receiversNames = null)
    {
        try
        {
            if (receiversNames != null)
            {
                foreach (var receiverName in receiversNames)
                {
                    await StopReceiverListener(receiverName);
                }

                return;
            }

            foreach (var receiver in Receivers)
            {
                await StopReceiverListener(receiver.Key);
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning($"Could not stop multiple receivers' listeners, {e}");
        }
    }
    
    public async Task StopAllReceiverListeners()
    {
        await StopMultipleReceiversListeners();
    }
    
    public async Task StartReceiverProcessor(string receiverName)
    {
        Receivers.TryGetValue(receiverName, out var receiverToProcess);

        try
        {
            if (!receiverToProcess.Processor.IsRunning)
            {
                await receiverToProcess.Processor.Start();
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Could not start the processor for the receiver " + receiverName);
        }
    }

    public async Task StartMultipleReceiversProcessors(List<string> receiversNames = null)
    {
        try
        {
            // Processors are started one at a time, each awaited, in list order or in the
            // dictionary's enumeration order.
            if (receiversNames != null)
            {
                foreach (var receiverName in receiversNames)
                {
                    await StartReceiverProcessor(receiverName);
                }

                return;
            }

            foreach (var receiver in Receivers)
            {
                await StartReceiverProcessor(receiver.Key);
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning($"Could not stop multiple receivers' processors, {e}");
        }
    }
    
    public async Task StartAllReceiversProcessors()
    {
        await StartMultipleReceiversProcessors();
    }
    
    public async Task StopReceiverProcessor(string receiverName)
    {
        Receivers.TryGetValue(receiverName, out var receiverToProcess);

        try
        {
            if (receiverToProcess.Processor.IsRunning)
            {
                await receiverToProcess.Processor.Stop();
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Could not stop the processor for the receiver " + receiverName);
        }
    }
    
    public async Task StopMultipleReceiversProcessors(List<string> receiversNames = null)
    {
        try
        {
            if (receiversNames != null)
            {
                foreach (var receiverName in receiversNames)
                {
                    await StopReceiverProcessor(receiverName);
                }

                return;
            }

            foreach (var receiver in Receivers)
            {
                await StopReceiverProcessor(receiver.Key);
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning($"Could not stop multiple receivers' processors, {e}");
        }
    }
    
    public async Task StopAllReceiversProcessors()
    {
        await StopMultipleReceiversProcessors();
    }
    
    /// <summary>
    /// The manager's constructor calls this without awaiting it.
    /// </summary>
    public async Task Start()
    {
        await StartAllReceivers();
        _logger.JalviviaInformation("Service manager is started...");
    }

    /// <summary>
    /// Only receiver.Stop is called here; the separate listener and processor methods are not.
    /// </summary>
    public async Task Stop()
    {
        await StopAllReceivers();
        _logger.JalviviaInformation("Service manager is stopped...");
    }
}
