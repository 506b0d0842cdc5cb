/*
 * Color theme for one tenant's connect screen, with defaults for colors, accent and suffix.
 */
namespace DorviLia.Appliance.Core.Library.Models.QuickConnect;

public class QuickConnectTheme
{
    public QuickConnectTheme()
    {
    }

    /// <summary>
    /// Sets everything except AccentColor, Suffix, UpdatedAt and CreatedBy. AccentColor and Suffix
    /// keep their initializer defaults, and UpdatedAt and CreatedBy stay unset.
    /// </summary>
    public QuickConnectTheme(string backgroundColor, string fontColor, string tenantId, DateTimeOffset createdAt,
        bool showConnectingDialog, string connectThemeId)
    {
        BackgroundColor = backgroundColor;
        FontColor = fontColor;
        TenantId = tenantId;
        CreatedAt = createdAt;
        ShowConnectingDialog = showConnectingDialog;
        ConnectThemeId = connectThemeId;
    }

    /// <summary>
    /// Stores customerName as TenantId, while the colors, accent and suffix keep their defaults.
    /// </summary>
    public QuickConnectTheme(string customerName, string connectThemeId) : this()
    {
        TenantId = customerName;
        ConnectThemeId = connectThemeId;
    }

    public string BackgroundColor { get; set; } = "#008DDE";
    public string FontColor { get; set; } = "#fafdff";
    public string AccentColor { get; set; } = "#72BCFF";
    public string Suffix { get; set; } = "default";
    public string? TenantId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public bool ShowConnectingDialog { get; set; }
    public string? ConnectThemeId { get; set; }
    public string? CreatedBy { get; set; }
}
