namespace DorviLia.FC.ResourceManagerAPI;

/// <summary>
/// Names of the environment variables that override the resource manager's settings.
/// </summary>
public static class EnvironmentKeys
{
    /// <summary>
    /// A comma list of server zones, in the order gateways are asked for.
    /// </summary>
    public const string SERVER_ZONE_SEQUENCE = "SERVER_ZONE_SEQUENCE";
}
