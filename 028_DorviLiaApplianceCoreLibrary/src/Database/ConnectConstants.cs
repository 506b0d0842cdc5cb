namespace DorviLia.Appliance.Core.Library.Database
{
    /// <summary>
    /// These are non-empty placeholder strings, so records hold a value where the real one is
    /// unknown. Filtering for unknowns must match this exact text.
    /// </summary>
    public static class ConnectConstants
    {
        /// <summary>
        /// Used when we cannot determine a tenant ID for relevant records.
        /// </summary>
        public const string UnknownTenantId = "unknown-tenant-id";
        
        /// <summary>
        /// Used when we cannot determine a gateway call activity ID for relevant records.
        /// </summary>

        public const string UnknownGatewayCallActivityId = "unknown-gateway-call-activity-id";

        /// <summary>
        /// Used when we cannot determine a customer name for relevant records.
        /// </summary>
        public const string UnknownCustomerName = "unknown-customer-name";

        /// <summary>
        /// Used when we cannot determine a contract ID for relevant records.
        /// </summary>
        public const string UnknownContractId = "unknown-contract-id";
    }
}
