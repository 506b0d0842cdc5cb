/*
 * Result of a theme request: a success flag, message text, the theme and optional raw bytes.
 */
using DorviLia.Appliance.Core.Library.Models.QuickConnect;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models.Theming;

public class ThemeResponse
{
    public QuickConnectThemeWithImages Theme { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; }
    public byte[]? Data { get; set; }
}
