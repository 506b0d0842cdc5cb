/*
 * Version 4 theme get, save and delete; only get returns a response, while save and delete return
 * a bare Task.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Theme.V4;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public interface IThemeApiHandlerV4
{
    Task ThemeDelete(ThemeDeleteRequestV4 message);
    Task<ThemeGetResponseV4> ThemeGet(ThemeGetRequestV4 message);
    Task ThemeSave(ThemeSaveRequestV4 message);
}
