/*
 * Starts and stops the receivers as a group; the config change handler calls Stop and then Start.
 */
using System.Threading.Tasks;

namespace DorviLia.lorravo.Receivers;

public interface IReceiversManager
{
    Task Start();
    Task Stop();
}
