/*
 * List of customer SIP domains, plus the members inherited from
 * ConnectConfigurationResponseBaseV1.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;

public class CustomerSipDomainGetResponseV4 : ConnectConfigurationResponseBaseV1
{
    public List<CustomerSipDomainItemV4> SipDomains { get; set; }
}
