/*
 * Version 4 customer SIP domain handlers: get and save return responses, while delete returns a
 * bare Task.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public interface ICustomerSipDomainApiHandlerV4
{
    Task<CustomerSipDomainGetResponseV4> CustomerSipDomainGet(CustomerSipDomainGetRequestV4 message);
    Task<CustomerSipDomainSaveResponseV4> CustomerSipDomainSave(CustomerSipDomainSaveRequestV4 message);
    Task CustomerSipDomainDelete(CustomerSipDomainDeleteRequestV4 message);
}
