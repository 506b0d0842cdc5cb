/*
 * Command contract for endpoints described by CoreEndpointResponse. IsEndpointTypeSupported lets
 * callers check support before sending disconnect, dial or microphone commands, each of which
 * reports its outcome as a bool.
 */
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;

namespace DorviLia.ConferenceControl.EndpointsManagement;

public interface IEndpointCommandsSender
{
    bool IsEndpointTypeSupported(CoreEndpointResponse endpoint);
    Task<bool> DisconnectEndpoint(CoreEndpointResponse endpoint, string callId);
    Task<bool> EndpointDial(CoreEndpointResponse endpoint, string uri);
    Task<bool> MicrophonesMute(CoreEndpointResponse endpoint);
    Task<bool> MicrophonesUnmute(CoreEndpointResponse endpoint);
}
