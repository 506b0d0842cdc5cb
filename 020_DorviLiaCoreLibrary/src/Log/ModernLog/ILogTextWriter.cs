/*
 * Single-method sink that receives one line of log text per call.
 */
namespace DorviLia.Core.Library.Log.ModernLog;

public interface ILogTextWriter
{
    void WriteLine(string value);
}
