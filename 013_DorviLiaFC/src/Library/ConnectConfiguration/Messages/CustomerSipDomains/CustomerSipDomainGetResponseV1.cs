/*
 * Get reply listing the tenant's customer SIP domain items, plus the inherited status code and
 * message.
 */
using System.Collections.Generic;
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;

public class CustomerSipDomainGetResponseV1 : TenantConfigurationResponseBase
{
  public List<CustomerSipDomainItem> SipDomains { get; set; }
}
