namespace DorviLia.Core.Integrations.MicrosoftGraph;

/// <summary>
/// Reads a stored cloud environment name. Empty, unknown or undefined values give the commercial
/// cloud, GRAPH.
/// </summary>
public static class GraphEnvironmentParser
{
    public static GraphEnvironment ParseOrDefault(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value) &&
            Enum.TryParse(value.Trim(), true, out GraphEnvironment environment) &&
            Enum.IsDefined(environment))
        {
            return environment;
        }

        return GraphEnvironment.GRAPH;
    }

    /// <summary>
    /// True when the value names a known Graph environment, as ParseOrDefault would read it.
    /// </summary>
    public static bool IsValid(string? value)
        => !string.IsNullOrWhiteSpace(value) &&
           Enum.TryParse(value.Trim(), true, out GraphEnvironment environment) &&
           Enum.IsDefined(environment);
}
