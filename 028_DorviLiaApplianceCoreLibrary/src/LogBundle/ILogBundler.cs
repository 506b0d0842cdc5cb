/*
 * Declares creating and opening a log bundle and toggling debug logging.
 */
namespace DorviLia.Appliance.Core.Library.LogBundle;

public interface ILogBundler
{
    Task CreateLogBundle();
    Stream OpenLogBundle();
    Task SetDebugLog(bool debug);
    bool GetDebugFlag();
}
