/*
 * Get request for a tenant's calling SIP whitelist, keyed only by tenant id.
 */
namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;

public class CallingSipWhitelistGetRequestV1
{
  public CallingSipWhitelistGetRequestV1(string tenantId)
  {
    TenantId = tenantId;
  }

  public string TenantId { get; }
}
