/*
 * Declares a single check for whether FIPS mode is enabled.
 */
namespace DorviLia.Appliance.Core.Library.Helpers;

public interface IFipsHelper
{
    bool IsFipsEnabled();
}
