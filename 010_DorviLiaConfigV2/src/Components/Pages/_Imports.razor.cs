/*
 * Carries the ConfigAccess policy and main layout as class attributes; its Execute method does
 * nothing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.ConfigV2.Components.Layout;

namespace DorviLia.ConfigV2.Components.Pages
{
    [Authorize(Policy = "ConfigAccess")]
    [Layout(typeof(MainLayout))]
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
