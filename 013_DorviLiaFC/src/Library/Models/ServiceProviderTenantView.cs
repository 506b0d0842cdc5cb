/*
 * Tenant record together with its client secret. The combining constructor copies the tenant
 * fields through the base constructor and builds a separate ServiceProviderClientSecret from the
 * secret's fields. Later assignments on the passed secret therefore do not reach ClientSecret.
 * Both arguments must be non-null, because their members are read directly.
 */
namespace DorviLia.FC.Library.Models
{
    public class ServiceProviderTenantView : ServiceProviderTenantBase
    {
        public ServiceProviderClientSecret? ClientSecret { get; set; }

        public ServiceProviderTenantView() : base ()
        {
        }

        public ServiceProviderTenantView(ServiceProviderTenantBase tenantBase, ServiceProviderClientSecret secret) 
            : base(tenantBase.Id, tenantBase.TenantId, tenantBase.CustomerName, tenantBase.ContractId, tenantBase.Active, tenantBase.CreatedAt_utc, tenantBase.ModifiedAt_utc)
        {
            ClientSecret = new ServiceProviderClientSecret(secret.Id, secret.ClientSecret, secret.TenantId, secret.ModifiedAt_utc, secret.CreatedAt_utc);                
            Active = tenantBase.Active;
        }
    }
}
