using DorviLia.Core.Library.Log;

namespace DorviLia.CdrCollector
{
    /// <summary>
    /// Version info passed to the startup helper and the logger at startup.
    /// </summary>
    public static class ProgramVersion
    {
        // Version Numbering Guide {Major}.{Minor}.{Servicepack}.{Hotfix} 
        // Major:       Major changes
        // Minor:       Introduction of new features
        // ServicePack: Collection of fixes done on service pack
        // Hotfix:      Critical bug fixes that need an urgent fix
        public static StaticVersionInfo Version = new("CdrCollector", "34.04.236", "911556163", "GA");
    }
}
