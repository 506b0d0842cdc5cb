/*
 * Save reply returning the item as it stands after saving, alongside the inherited status fields.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;

public class CallingSipWhitelistSaveResponseV1 : TenantConfigurationResponseBase
{
  public CallingSipWhitelistitem  ItemAfterSave { get; set; }
}
