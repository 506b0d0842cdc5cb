/*
 * Lets a service report whether it is currently running.
 */
namespace DorviLia.SMS.Library
{
	public interface ICriticalService
	{
		bool IsRunning { get; }
	}
}
