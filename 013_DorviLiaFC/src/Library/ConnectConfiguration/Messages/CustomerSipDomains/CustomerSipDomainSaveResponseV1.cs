/*
 * Save reply returning the item as it stands after the save, plus the inherited status fields.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;

public class CustomerSipDomainSaveResponseV1 : TenantConfigurationResponseBase
{
  public CustomerSipDomainItem  ItemAfterSave { get; set; }
}
