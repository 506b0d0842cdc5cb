using Microsoft.AspNetCore.Authorization;

namespace DorviLia.ConfigV2.Components.Advanced;

[Authorize(Policy = "ConfigAccess")]
public partial class MediaSettings
{
}
