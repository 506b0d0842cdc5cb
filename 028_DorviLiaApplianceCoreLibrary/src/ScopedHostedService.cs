/*
 * Runs a hosted service T inside its own DI scope, so T can take scoped dependencies. The scope is
 * created and T resolved at construction. Start is passed through, and stop awaits T before
 * disposing the scope and every service it owns.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DorviLia.Appliance.Core.Library;

public class ScopedHostedService<T> : IHostedService where T : IHostedService
{
    private readonly IServiceScope _scope;
    private readonly T _service;

    public ScopedHostedService(IServiceProvider serviceProvider)
    {
        _scope = serviceProvider.CreateScope();
        _service = _scope.ServiceProvider.GetRequiredService<T>();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return _service.StartAsync(cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _service.StopAsync(cancellationToken);
        _scope.Dispose();
    }
}
