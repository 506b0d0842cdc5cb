/*
 * Hands out contiguous blocks of ports from a configured range, using a cursor that moves forward
 * through the range and wraps back to the start. Each request takes a fresh snapshot of used
 * ports, skips blocks that overlap it, then claims the first clear block and moves the cursor past
 * it, so back-to-back callers get different blocks even before their ports are bound.
 */
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;

namespace DorviLia.FC.GatewayLauncher.Helpers;

public class PortManager
{
    private IPortHelper _portHelper;
    private int _dataPortsStart;
    private int _dataPortsEnd;
    private int _lastMaxPortUsed;
    
    private object _getPortLock;

    public PortManager(IPortHelper portHelper, int minPort, int maxPort)
    {
        _portHelper = portHelper;
        _dataPortsStart = minPort;
        _dataPortsEnd = maxPort;
        // Starting one below minPort makes the first candidate block begin at minPort.
        _lastMaxPortUsed = _dataPortsStart-1;
        _getPortLock = new object();
    }
    
    public PortRange FindFirstAvailablePortRangeThreadSafe(int portAmount, ILogger logger)
    {
        lock (_getPortLock)
        {
            // The async search is waited on synchronously because await is not allowed inside a
            // lock; the lock stops two callers from reading and moving the cursor at once.
            return FindFirstAvailablePortRange(portAmount, logger).GetAwaiter().GetResult();
        }
    }
    
    private async Task<PortRange> FindFirstAvailablePortRange(int portAmount, ILogger logger)
    {
        try
        {
            List<int> usedPorts = await _portHelper.GetUsedPorts();
            bool portRangeIsAvailable = false;
            int counter = 50;
            while (!portRangeIsAvailable)
            {
                counter -= 1;
                portRangeIsAvailable = true;
                for (int i=0; i < portAmount; i++)
                {
                    if (usedPorts.Contains(_lastMaxPortUsed + 1 + i))
                    {
                        // With the cursor at 9999 and portAmount 4, ports 10000-10003 are checked;
                        // if 10002 is used, the cursor jumps to 10003 and the next try checks
                        // 10004-10007.
                        _lastMaxPortUsed = _lastMaxPortUsed + portAmount;
                        if (_lastMaxPortUsed > (_dataPortsEnd - portAmount))
                        {
                            _lastMaxPortUsed = _dataPortsStart - 1;
                        }

                        portRangeIsAvailable = false;
                        break;
                    }
                }

                // Gives up after 50 tries, so a crowded range cannot loop forever.
                if (counter == 0)
                {
                    throw new Exception($"Was not able to find {portAmount} available ports in range {_dataPortsStart} - {_dataPortsEnd}");
                }
            }
            
            // Claim the found port range and increment last used index
            PortRange first = new PortRange(_lastMaxPortUsed + 1,_lastMaxPortUsed + portAmount);
            _lastMaxPortUsed = _lastMaxPortUsed + + portAmount;
            if (_lastMaxPortUsed > (_dataPortsEnd - portAmount))
            {
                _lastMaxPortUsed = _dataPortsStart - 1;
            }

            return first;
        }
        catch (Exception e)
        {
            logger.JalviviaError(e, $"An error occured while trying to find an available port range. Last max port used: {_lastMaxPortUsed}");
            throw;
        }
    }
}
