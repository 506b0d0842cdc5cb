/*
 * Handles version 1 calling SIP whitelist get, save and delete messages, each request type paired
 * with its own response type.
 */
using DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public interface ICallingSipWhitelistApiHandlerV1
{
    Task<CallingSipWhitelistGetResponseV1> CallingSipWhitelistGetV1(CallingSipWhitelistGetRequestV1 message);
    Task<CallingSipWhitelistSaveResponseV1> CallingSipWhitelistSaveV1(CallingSipWhitelistSaveRequestV1 message);
    Task<CallingSipWhitelistDeleteResponseV1> CallingSipWhitelistDeleteV1(CallingSipWhitelistDeleteRequestV1 message);
}
