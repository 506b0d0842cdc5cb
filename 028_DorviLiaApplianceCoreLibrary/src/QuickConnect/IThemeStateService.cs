using DorviLia.Appliance.Core.Library.Models.QuickConnect;

namespace DorviLia.Appliance.Core.Library.QuickConnect;

/// <summary>
/// Retrieve the QuickConnectTheme and the logo file.
/// </summary>
public interface IThemeStateService
{
    /// <summary>
    /// Returns the QuickConnectTheme for the supplied tenantId.
    /// </summary>
    Task<QuickConnectTheme> GetTheme(string tenantId);

    /// <summary>
    /// Returns the logo image as a data string for the supplied tenantId.
    /// </summary>
    Task<string> GetLogo(string tenantId);
}
