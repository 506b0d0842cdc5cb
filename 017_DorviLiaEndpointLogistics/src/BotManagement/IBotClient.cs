/*
 * Contract for the bot's call operations: joining a meeting's call or reusing one already tracked,
 * inviting users, hanging up, and pruning finished calls.
 */
using Microsoft.Graph.Models;

namespace DorviLia.EndpointLogistics.BotManagement
{
    public interface IBotClient
    {
        public Task JoinMeetingAndCallParticipants(List<string> participants, Event meeting, string cleanGlobalObjectId);

        public Task<string> JoinMeetingIfNotInCall(Event meeting, string cleanGlobalObjectId);

        public Task CallParticipants(string callId, List<string> participants);

        public Task DisconnectFromCall(string callId);

        public void CleanOngoingCallList();
    }
}
