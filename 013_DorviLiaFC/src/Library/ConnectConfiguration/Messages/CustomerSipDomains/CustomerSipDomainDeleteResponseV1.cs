/*
 * Delete reply carrying only the inherited status code and message.
 */
namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;

public class CustomerSipDomainDeleteResponseV1 : TenantConfigurationResponseBase
{
}
