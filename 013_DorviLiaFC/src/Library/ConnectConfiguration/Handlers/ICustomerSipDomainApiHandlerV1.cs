/*
 * Handles version 1 customer SIP domain get, save and delete messages, each request type paired
 * with its own response type.
 */
using DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public interface ICustomerSipDomainApiHandlerV1
{
    Task<CustomerSipDomainGetResponseV1> CustomerSipDomainGetV1(CustomerSipDomainGetRequestV1 message);
    Task<CustomerSipDomainSaveResponseV1> CustomerSipDomainSaveV1(CustomerSipDomainSaveRequestV1 message);
    Task<CustomerSipDomainDeleteResponseV1> CustomerSipDomainDeleteV1(CustomerSipDomainDeleteRequestV1 message);
}
