/*
 * Declares an empty class that carries the ConfigAccess policy; its Execute method has an empty
 * body, and the using directives apply only within this file.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components
{
    [Authorize(Policy = "ConfigAccess")]
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
