namespace DorviLia.Appliance.Core.Library.FeatureFlags;

/// <summary>
/// Feature flags sent to Android clients and latest iOS client that doesn't back compat with repring client
/// </summary>
public static class FeatureFlagProperties
{
    /// <summary>
    /// Connect now supports Tenant's, so they can have their own connect instance and not share with other tenants.
    /// In order to know which tenant this appliance is for. We will pull from license server (like we do for customerId, and desclaimer settings today).
    /// </summary>
    public const string ConnectTenantId = "connectTenantId";

    /// <summary>
    /// Connect is rendering its own screen / title bar on the screen, there is no introduction of this property client side,
    /// but default value is "Video Meeting"
    /// </summary>
    public const string DisplayName = "displayName";
}
