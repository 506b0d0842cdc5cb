/*
 * Delete reply carrying only the inherited status code and message.
 */
namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;

public class CallingSipWhitelistDeleteResponseV1 : TenantConfigurationResponseBase
{
}
