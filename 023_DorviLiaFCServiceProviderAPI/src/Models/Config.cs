using DorviLia.Appliance.Core.Library.Database.Bootstrap;

namespace DorviLia.FC.ServiceProviderAPI.Models
{
    /// <summary>
    /// Built by ConfigSupplier from the config rows; handed to the web host as JSON under the key "config".
    /// </summary>
    public class Config
    {
        public string HostBindTo { get; set; }
        public BootstrapPersistentData BootstrapPersistentData { get; set; }
    }

    /// <summary>
    /// One row of the config table; ConfigSupplier maps Value by Configid.
    /// </summary>
    public class ConfigDBrow
    {
        public int Configsectionid { get; set; }
        public int Configid { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public int Configurationsetid { get; set; }
        public DateTime Lastupdated { get; set; }
        public string Value { get; set; }
    }
}
