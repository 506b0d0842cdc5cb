/*
 * One callback receives a changed configuration set and the ids that changed, and returns a bool.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Config
{
    public interface IConfigChangeHandler
    {
        bool Changed(ChangedConfigurationSet configurationSet, List<ConfigIds> changedIds);
    }
}
