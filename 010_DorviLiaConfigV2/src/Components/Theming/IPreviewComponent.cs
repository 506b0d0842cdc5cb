/*
 * A preview that redraws itself when given a new theme.
 */
using DorviLia.Appliance.Core.Library.Models.QuickConnect;

namespace DorviLia.ConfigV2.Components.Theming;

public interface IPreviewComponent
{
    void UpdatePreview(QuickConnectTheme theme);
}
