namespace DorviLia.ConnectWebSites.ComponentTestMode;

/// <summary>
/// Provides helper methods for setting up services used in component test mode
/// </summary>
public class ComponentTestModeServiceConfiguration
{
    /// <summary>
    /// Has nothing to set up; the class declares no members.
    /// </summary>
    public ComponentTestModeServiceConfiguration()
    {
    }
}
