/*
 * Copies the Id and Name of a config item into an immutable value, turning null strings into empty
 * ones.
 */
using DorviLia.Appliance.Core.Library.Config.Models;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_AdvancedconfigItem
    {
        public readonly string Id;
        public readonly string Name;

        public Hash_AdvancedconfigItem(DorviLia.Appliance.Core.Library.Config.Models.AdvancedconfigItem obj)
        {
            Id = default;
            Name = default;
            // A null item leaves both fields null rather than empty, so it differs from an item
            // whose strings are null.
            if (obj == null)
                return;
            
                Id = obj.Id ?? string.Empty;
                Name = obj.Name ?? string.Empty;
        }        
    }
}
