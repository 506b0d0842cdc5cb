/*
 * One customer SIP domain entry for a tenant; Id is nullable.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;

public class CustomerSipDomainItemV4
{
    public int? Id { get; set; }
    public string TenantId { get; set; }
    public string FromSipDomain { get; set; }
}
