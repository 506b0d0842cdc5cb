namespace DorviLia.Appliance.Core.Library
{
    /// <summary>
    /// What the licence's GATEWAY_TYPE makes this host: no Connect host, a self-hosted one, or a
    /// service provider.
    /// </summary>
    public enum ConnectGatewayType
    {
        NONE,
        ConnectSelfHosted,
        ConnectServiceProvider
    }
}
