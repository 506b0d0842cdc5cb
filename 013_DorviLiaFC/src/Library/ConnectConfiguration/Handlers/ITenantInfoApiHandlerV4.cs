/*
 * Answers a version 4 tenant info get request with its response message.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public interface ITenantInfoApiHandlerV4
{
    Task<TenantInfoGetResponseV4> TenantInfoGet(TenantInfoGetRequestV4 message);
}
