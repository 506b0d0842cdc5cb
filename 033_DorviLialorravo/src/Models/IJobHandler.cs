/*
 * Runs one job asynchronously, taking a token that can cancel it.
 */
using System.Threading.Tasks;

namespace DorviLia.lorravo.Models
{
    public interface IJobHandler
    {
        Task Run(System.Threading.CancellationToken cancellationToken);
    }
}
