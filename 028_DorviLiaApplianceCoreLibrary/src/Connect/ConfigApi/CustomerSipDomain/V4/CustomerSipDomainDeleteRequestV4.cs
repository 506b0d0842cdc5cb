/*
 * Request to delete one customer SIP domain, identified by tenant and id.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;

public class CustomerSipDomainDeleteRequestV4
{
    public string TenantId { get; set; }
    public int Id { get; set; }
}
