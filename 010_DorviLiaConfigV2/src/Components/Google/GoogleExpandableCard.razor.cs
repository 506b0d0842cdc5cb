/*
 * Code-behind for a card that takes a Google calendar connection, the full configuration and an
 * edit flag as parameters; it holds no logic beyond these inputs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.BaseComponents;

namespace DorviLia.ConfigV2.Components.Google
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class GoogleExpandableCard : ComponentBase
    {
        [Parameter] public bool Editable { get; set; } = true;
        [Parameter, EditorRequired] public GoogleCalendarWithUserAccount GoogleConnection { get; set; } = default!;
        [Parameter, EditorRequired] public FullConfig Config { get; set; } = default!;

    }
}
