/*
 * Pairs a tenant with the hash of its splash screen.
 */
namespace DorviLia.Appliance.Core.Library.Models.QuickConnect;

public class ConnectSplashScreenHash
{
    public string? SplashScreenHash { get; set; }
    public string? TenantId { get; set; }
}
