/*
 * Plain property bags that mirror rows of the apikeys, contracts, customers and optionkeys tables,
 * with no logic of their own. LicenseServerRepository passes them to Dapper, which reads only the
 * properties whose names match its SQL placeholders. Several properties, such as the heartbeat,
 * cluster-license and gateway-status fields, appear in none of that repository's insert or update
 * statements.
 */
using System;

namespace DorviLia.Appliance.Core.Library.Database.LicenseDatabase.Models
{
    /// <summary>
    /// Only ContractId and ApiKey are written when saving. Id and the LastApi* tracking properties
    /// are not part of that insert.
    /// </summary>
    public class ApiKeys
    {
        public int Id { get; set; }

        public string ContractId { get; set; }

        public string ApiKey { get; set; }

        public DateTime LastApiHeartbeat { get; set; }

        public int ApiVersion { get; set; }

        public string Method { get; set; }

        public bool LastApiRequestSuccess { get; set; }

        public string LastApiRequestMessage { get; set; }

        public string LastApiBody { get; set; }

        public string LastApiResponse { get; set; }

    }

    public class Contracts
    {
        public int Id { get; set; }

        public string CustomerId { get; set; }

        public string ContractId { get; set; }

        /// <summary>
        /// Not named in any of the repository's SQL, so its value is never sent by those
        /// statements.
        /// </summary>
        public int QuiteId { get; set; }

        public DateTime ActivatedDate { get; set; }

        public DateTime ExpireDate { get; set; }

        public int ContractLengthDays { get; set; }

        public string PartnerCustomerId { get; set; }

        public bool IsRevoked { get; set; }

        public string Comment { get; set; }

        public bool IsActivated { get; set; }

        public DateTime CreatedDate { get; set; }

        public string PurchaseOrderReference { get; set; }

        public int OrderId { get; set; }

        public int AllowedMachineIdChanges { get; set; }

        public int MachineIdChanges { get; set; }

        public bool IsEligibleForDirectSupport { get; set; }

        public string PriceList { get; set; }

        public bool HasClusterLicense { get; set; }

        public string GatewayType { get; set; }

        public string GatewayCloudId { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so an unset value reads as DateTime.MinValue rather than null;
        /// the same holds for LastExpiredApiCall.
        /// </summary>
        public DateTime FirstExpiredApiCall { get; set; }

        public DateTime LastExpiredApiCall { get; set; }

        public string GatewayCloudTenantId { get; set; }

        public string GatewayCloudSecret { get; set; }

        public string GatewayCloudCertificate { get; set; }

        public DateTime GatewayCloudLastActionTimestamp { get; set; }

        public string GatewayCloudLastAction { get; set; }

        public string GatewayCloudLastStatus { get; set; }

        public string GatewayCloudLastMessage { get; set; }

        public string GatewayCloudCertificateKey { get; set; }

        public string GatewayCloudCertificateKeyPassword { get; set; }

        public string ContractType { get; set; }

        public string LicenseType { get; set; }
    }

    /// <summary>
    /// Carries both Id and CustomerId. Only CustomerId is bound by the customer insert.
    /// </summary>
    public class Customer
    {
        public string Id { get; set; }

        public string Domain { get; set; }

        public string Email { get; set; }

        public string CustomerName { get; set; }

        public string CustomerId { get; set; }

        public string Country { get; set; }

        public string CustomerExternalId { get; set; }

        public bool IsBetaCustomer { get; set; }

        public bool IsPartner { get; set; }

        public string OwnerEmail { get; set; }

        public string PartnerType { get; set; }
    }

    public class OptionsKeys
    {
        public int Id { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }

        public string ContractId { get; set; }

        /// <summary>
        /// Nullable, unlike the date fields of Contracts, so an option key can be stored with no
        /// expiry.
        /// </summary>
        public DateTime? ExpireDate { get; set; }

        public bool IsRevoked { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
