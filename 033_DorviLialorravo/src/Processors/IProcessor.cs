/*
 * A processor that starts and stops asynchronously, with a settable running flag.
 */
using System.Threading.Tasks;

namespace DorviLia.lorravo.Processors
{
	public interface IProcessor
	{
		bool IsRunning { get; set; }
		Task Start();
		Task Stop();
	}
}
