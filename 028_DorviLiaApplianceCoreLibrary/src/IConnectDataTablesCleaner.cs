/*
 * Declares one asynchronous operation, Clear, which callers await as a Task.
 */
namespace DorviLia.Appliance.Core.Library
{
    public interface IConnectDataTablesCleaner
    {
        Task Clear();
    }
}
