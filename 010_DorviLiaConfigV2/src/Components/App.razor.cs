/*
 * Root component behind the ConfigAccess policy that derives a base path from the configured suite
 * URI.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Hosting;
using DorviLia.ConfigV2.Helpers;

namespace DorviLia.ConfigV2.Components;

[Authorize(Policy = "ConfigAccess")]
public partial class App : ComponentBase
{
    [Inject]
    private IHostEnvironment Env { get; set; } = default!;
    [Inject]
    private ExternalUrlSettings ExternalUrlSettings { get; set; } = default!;

    private string GetBasePath()
    {
        // A root path "/" becomes an empty string, and "/suite/" becomes "/suite", so the result
        // never ends in a slash.
        return ExternalUrlSettings.SuiteUri.AbsolutePath == "/" ? "" : ExternalUrlSettings.SuiteUri.AbsolutePath.TrimEnd('/');
    }

}
