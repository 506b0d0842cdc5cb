/*
 * Carries the logo as base64 PNG and three "#RRGGBB" color strings.
 */
namespace DorviLia.Appliance.Core.Library.ThemePicker;

public class LogoAndColorsResult
{
    public (string Primary, string Secondary, string Tertiary) Colors { get; set; }
    public string Base64Image { get; set; }
}
