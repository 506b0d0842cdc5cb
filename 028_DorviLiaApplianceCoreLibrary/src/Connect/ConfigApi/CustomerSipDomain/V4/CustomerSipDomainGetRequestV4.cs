/*
 * Request for the customer SIP domains of one tenant.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;

public class CustomerSipDomainGetRequestV4
{
    public string TenantId { get; set; }
}
