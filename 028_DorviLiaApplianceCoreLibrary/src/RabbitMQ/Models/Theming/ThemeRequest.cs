/*
 * Request concerning a connect theme for a tenant; RequestType is a free-form string and Theme is
 * optional.
 */
using DorviLia.Appliance.Core.Library.Models.QuickConnect;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models.Theming;

public class ThemeRequest
{
    public string TenantId { get; set; }
    public string RequestType { get; set; }
    public string ConnectThemeId { get; set; }
    public QuickConnectThemeWithImages? Theme { get; set; }
}
