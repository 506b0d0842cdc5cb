/*
 * Decides per log category whether details are included; LogModeChecker implements it.
 */
namespace DorviLia.Core.Library.Log.ModernLog;

public interface ILogModeChecker
{
    bool ShouldIncludeDetails(string category);
}
