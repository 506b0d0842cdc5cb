/*
 * Hosts the SystemInfoHandler as a hosted service, starting it with the service start and
 * disposing it on stop.
 */
using Microsoft.Extensions.Hosting;

namespace DorviLia.DonmordgudNano;

public class SystemInfoHandlerService(SystemInfoHandler systemInfoHandler) : IHostedService
{
    private readonly SystemInfoHandler _systemInfoHandler = systemInfoHandler;
    private readonly CancellationTokenSource _cts = new();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The handler receives this service's own token, which is cancelled in StopAsync.
        _systemInfoHandler.Start(_cts.Token);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _cts.Cancel();
        _systemInfoHandler.Dispose();
        return Task.CompletedTask;
    }
}
