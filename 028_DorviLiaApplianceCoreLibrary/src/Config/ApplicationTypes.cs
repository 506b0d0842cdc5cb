namespace DorviLia.Appliance.Core.Library.Config
{
    /// <summary>
    /// synergyconfig.application.applicationid of the page a setting is on.
    /// </summary>
    public enum ApplicationTypes
    {
        GENERAL = 1
    }
}
