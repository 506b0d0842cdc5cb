/*
 * Saved SIP domain item, plus the members inherited from ConnectConfigurationResponseBaseV1.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;

public class CustomerSipDomainSaveResponseV4 : ConnectConfigurationResponseBaseV1
{
    public CustomerSipDomainItemV4 ItemAfterSave { get; set; }
}
