/*
 * Links a theme id and a suffix to a tenant id.
 */
namespace DorviLia.Appliance.Core.Library.Models.QuickConnect;

public class QuickConnectThemeMappings
{
    public string? ConnectThemeId { get; set; }
    public string? Suffix { get; set; }

    public string? TenantId { get; set; }
}
