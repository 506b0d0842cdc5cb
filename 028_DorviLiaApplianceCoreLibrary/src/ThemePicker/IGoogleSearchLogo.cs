/*
 * Contract that returns a list of strings for a logo search query.
 */
namespace DorviLia.Appliance.Core.Library.ThemePicker;

public interface IGoogleSearchLogo
{
    Task<List<string>> SearchLogo(string query);
}
