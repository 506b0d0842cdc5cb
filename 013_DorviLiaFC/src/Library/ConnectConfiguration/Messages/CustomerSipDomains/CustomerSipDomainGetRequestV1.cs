/*
 * Get request for a tenant's customer SIP domains, keyed only by tenant id.
 */
namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;

public class CustomerSipDomainGetRequestV1
{
  public CustomerSipDomainGetRequestV1(string tenantId)
  {
    TenantId = tenantId;
  }

  public string TenantId { get; }
}
