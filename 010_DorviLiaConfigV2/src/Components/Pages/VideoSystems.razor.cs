using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.ConfigV2.Components.Layout;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("devices")]
[Layout(typeof(MainLayout))]
public partial class VideoSystems
{
}
