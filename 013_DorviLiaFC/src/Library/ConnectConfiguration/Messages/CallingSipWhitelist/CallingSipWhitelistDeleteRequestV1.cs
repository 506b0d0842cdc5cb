/*
 * Immutable delete request for the calling SIP whitelist, holding a tenant id and an integer id.
 */
namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;

public class CallingSipWhitelistDeleteRequestV1
{
  public CallingSipWhitelistDeleteRequestV1(string tenantId, int id)
  {
    TenantId = tenantId;
    Id = id;
  }

  public string TenantId { get; }
  public int Id { get; }
}
