/*
 * Holds the RequestType strings sent in ThemeRequest messages, so the responder on the theme
 * exchange must recognize these exact values.
 */
using DorviLia.Appliance.Core.Library.Models.QuickConnect;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Theming;

/// <summary>
/// Declared abstract so it cannot be instantiated and serves only as a holder of constants.
/// </summary>
public abstract class ThemeRabbitRequestType
{
	public const string Get = "get_theme";
	public const string GetFull = "get_theme_with_images";
	public const string GetByTenantID = "get_by_tenant_id";
	public const string GetFullByTenantId = "get_theme_with_images_by_tenant_id";
	public const string GetSplashScreenByTenantId = "get_splashscreen_by_tenant_id";
	public const string GetSplashScreenHashes = "get_splashscreen_hashes";
	public const string GetDefault = "get_default";
	public const string Save = "save_theme";
	public const string Delete = "delete_theme";
	public const string GetAll = "get_all_themes";
	public const string Exists = "theme_exists";
	public const string GetThemeId = "get_theme_id";
}
