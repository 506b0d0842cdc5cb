/*
 * Version 4 calling SIP whitelist handlers: get and save return responses, while delete returns
 * only a Task with no response message.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public interface ICallingSipWhitelistApiHandlerV4
{
    Task<CallingSipWhitelistGetResponseV4> CallingSipWhitelistGet(CallingSipWhitelistGetRequestV4 message);
    Task<CallingSipWhitelistSaveResponseV4> CallingSipWhitelistSave(CallingSipWhitelistSaveRequestV4 message);
    Task CallingSipWhitelistDelete(CallingSipWhitelistDeleteRequestV4 message);
}
