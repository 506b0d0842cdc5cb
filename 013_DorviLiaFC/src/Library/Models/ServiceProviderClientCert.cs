/*
 * Holds a tenant's client certificate material: the certificate, its key, the key's pass phrase
 * and root certificate information, with timestamps kept by SynergyConnectBaseObject. The full
 * constructor copies each argument into its property and passes modifiedAt_utc, then
 * createdAt_utc, to the base.
 */
using System;

namespace DorviLia.FC.Library.Models
{
    public class ServiceProviderClientCert : SynergyConnectBaseObject
    {
        public string? Id { get; set; }
        public string? ClientCert { get; set; }
        public string? ClientCertKey { get; set; }
        public string? ClientCertKeyPass { get; set; }
        public string? RootCertInfo { get; set; }
        public string? TenantId { get; set; }

        public ServiceProviderClientCert(string? id, string? cert, string? certKey, string? certKeyPass, string? rootCertInfo, string? tenantId, DateTime? modifiedAt_utc, DateTime? createdAt_utc)
            : base(modifiedAt_utc, createdAt_utc)
        {
            Id = id;
            ClientCert = cert;
            ClientCertKey = certKey;
            ClientCertKeyPass = certKeyPass;
            RootCertInfo = rootCertInfo;
            TenantId = tenantId;
        }

        public ServiceProviderClientCert() : base()
        {
        }
    }
}
