using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database;

namespace DorviLia.lorravo.Receivers;

public interface IReceiversManager;

/// <summary>
/// Constructing this class starts all collection, so it must be resolved once for receivers to run.
/// </summary>
public class ReceiversManager : IReceiversManager
{
    private readonly ILogger _logger;
    private readonly IEnumerable<IReceiver> _receivers;
    private readonly DBoperations _dbOps;

    public ReceiversManager(ILogger<ReceiversManager> logger, IEnumerable<IReceiver> receivers, DBoperations dbOps,
        IConfig<Config> config)
    {
        _logger = logger;
        _receivers = receivers;
        _dbOps = dbOps;

        // Receivers start in registration order; each ReceiveAsync call is started without waiting
        // for it to finish.
        foreach (var receiver in _receivers)
        {
            receiver.ReceiveAsync();
        }
    }
}
