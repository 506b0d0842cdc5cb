/*
 * Request that wraps the single SIP domain item to be saved.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;

public class CustomerSipDomainSaveRequestV4
{
    public CustomerSipDomainItemV4 ItemToSave { get; set; }
}
