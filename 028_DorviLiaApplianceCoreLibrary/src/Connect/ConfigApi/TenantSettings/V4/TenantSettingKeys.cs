namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4
{
    public static class TenantSettingKeys
    {
        // connect-api uses a global setting with this Name.
        // It's not a string constant, but what a name
        // parameter literally has to be for this setting.
        public const string ShowJoinByIdAndPassword = "show-join-by-id-and-password";

        /// <summary>
        /// Ends with a dot, so a name appended to it needs no separator of its own.
        /// </summary>
        public const string GatewayConfigurationPrefix = "gatewayconfig.";
    }
}
