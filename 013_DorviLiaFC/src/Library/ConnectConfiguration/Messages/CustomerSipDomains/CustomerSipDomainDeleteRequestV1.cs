/*
 * Immutable delete request for a customer SIP domain, holding a tenant id and an integer id.
 */
namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;

public class CustomerSipDomainDeleteRequestV1
{
  public CustomerSipDomainDeleteRequestV1(string tenantId,int id)
  {
    TenantId = tenantId;
    Id = id;
  }

  public string TenantId { get; }
  public int Id { get; }
}
