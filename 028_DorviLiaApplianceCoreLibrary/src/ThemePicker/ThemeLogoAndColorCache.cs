/*
 * Thread-safe map from tenant ID to theme result, filled by the background service.
 */
using System.Collections.Concurrent;

namespace DorviLia.Appliance.Core.Library.ThemePicker;

public class ThemeLogoAndColorCache : ConcurrentDictionary<string, LogoAndColorsResult>
{
    
}
