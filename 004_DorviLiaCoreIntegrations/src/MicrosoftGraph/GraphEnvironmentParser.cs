namespace DorviLia.Core.Integrations.MicrosoftGraph;

/// <summary>
/// Reads a stored cloud environment name. Empty, unknown or undefined values give the commercial
/// cloud, GRAPH.
/// </summary>
public static class GraphEnvironmentParser
{
    public static GraphEnvironment ParseOrDefault(string? value)
        => TryParse(value, out var environment) ? environment : GraphEnvironment.GRAPH;

    /// <summary>
    /// True when the value names a known Graph environment, as ParseOrDefault would read it.
    /// </summary>
    public static bool IsValid(string? value) => TryParse(value, out _);

    private static bool TryParse(string? value, out GraphEnvironment environment)
    {
        environment = default;
        return !string.IsNullOrWhiteSpace(value) &&
               Enum.TryParse(value.Trim(), true, out environment) &&
               Enum.IsDefined(environment);
    }
}
