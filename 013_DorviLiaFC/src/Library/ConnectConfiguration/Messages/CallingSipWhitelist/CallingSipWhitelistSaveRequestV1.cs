/*
 * Save request wrapping one whitelist item; unlike the delete and get requests it has no separate
 * tenant id.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;

public class CallingSipWhitelistSaveRequestV1
{
  public CallingSipWhitelistSaveRequestV1(CallingSipWhitelistitem itemToSave)
  {
    ItemToSave = itemToSave;
  }

  public CallingSipWhitelistitem ItemToSave { get; }
}
