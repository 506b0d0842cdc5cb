/*
 * Get reply listing the tenant's whitelisted SIP items, plus the inherited status code and
 * message.
 */
using System.Collections.Generic;
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;

public class CallingSipWhitelistGetResponseV1 : TenantConfigurationResponseBase
{
  public List<CallingSipWhitelistitem> WhitelistedSips { get; set; }
}
