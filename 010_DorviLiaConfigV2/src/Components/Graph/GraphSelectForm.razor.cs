/*
 * Declares an empty component class guarded by the ConfigAccess authorization policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace DorviLia.ConfigV2.Components.Graph;

[Authorize(Policy = "ConfigAccess")]
public class GraphSelectForm : ComponentBase
{
}
