using DorviLia.Core.Library;

namespace DorviLia.ConfigV2.Helpers;

/// <summary>
/// Provides access to environment settings used throughout the ConfigV2 service.
/// </summary>
public class AppConfigHelper
{
    private readonly IWebHostEnvironment _env;

    private readonly bool _viewDevContent;

    public AppConfigHelper(IWebHostEnvironment env)
    {
        _env = env;
        // Read once at construction. Development content shows when either this flag or the
        // Development environment is set.
        _viewDevContent = EnvironmentVariable.GetBool("VIEW_DEV_CONTENT", false);
    }

    public bool ShowDevelopmentContent()
    {
        return _viewDevContent || _env.IsDevelopment();
    }

}
