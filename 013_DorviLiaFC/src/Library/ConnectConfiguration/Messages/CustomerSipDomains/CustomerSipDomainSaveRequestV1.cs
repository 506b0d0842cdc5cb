/*
 * Save request wrapping one customer SIP domain item; no tenant id is carried beside it.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;

public class CustomerSipDomainSaveRequestV1
{
  public CustomerSipDomainSaveRequestV1(CustomerSipDomainItem itemToSave)
  {
    ItemToSave = itemToSave;
  }

  public CustomerSipDomainItem ItemToSave { get; }
}
