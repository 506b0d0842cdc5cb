namespace DorviLia.Core.Models;

/// <summary>
/// Names of the authorization policies the program registers (see ConfigAccessPolicy).
/// </summary>
public static class AuthPolicies
{
    public const string ConfigAccess = "ConfigAccess";
}
