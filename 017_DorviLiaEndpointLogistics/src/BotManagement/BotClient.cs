/*
 * Joins Teams online meetings as a bot through Microsoft Graph and invites users into the
 * resulting call. A caller passes a calendar event and its clean global object id.
 * JoinMeetingIfNotInCall either reuses a recorded call for that id or posts a new call built from
 * the parsed join URL and records it in a shared in-memory list. CallParticipants then polls the
 * call until it is established before sending invitations. The Graph client is built only in the
 * constructor, and only when bot credentials are configured, while CleanOngoingCallList prunes
 * entries for meetings that ended over an hour ago.
 */
using DorviLia.EndpointLogistics.Graph;
using DorviLia.EndpointLogistics.Models;
using DorviLia.EndpointLogistics.Models.Graph;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log.ModernLog;

using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Communications.Calls.Item.Participants.Invite;
using System.Collections.Concurrent;

namespace DorviLia.EndpointLogistics.BotManagement
{
    public class BotClient : IBotClient
    {
        private readonly ILogger<BotClient> _logger;
        private readonly ConfigModel _config;
        private GraphServiceClient? _client;

        /// <summary>
        /// Dictionary saving the ongoing calls with participants in teams meetings
        /// </summary>
        private ConcurrentDictionary<string, List<OnlineMeetingTeamsCallBridge>> _ongoingCalls = [];

        public BotClient(ILogger<BotClient> logger, ConfigModel config)
        {
            this._logger = logger;
            this._config = config;

            List<OnlineMeetingTeamsCallBridge> calls = [];
            this._ongoingCalls.GetOrAdd("callList", calls);

            if (_config.BotGraphCredentials != null)
                CreateClient();
        }

        private void CreateClient()
        {
            // Builds the client at most once; a second call keeps the existing instance.
            if(_client == null)
            {
                var proxy = Helpers.CreateWebProxyForCalendarAPIs(_config);
                var microsoftApi = new MicrosoftGraphApiClient(_config.BotGraphCredentials.GraphClientId, _config.BotGraphCredentials.GraphTenantId, _config.BotGraphCredentials.GraphClientSecret, proxy, _config.MicrosoftGraphApiUrl, _config.MicrosoftGraphAuthUrl);
                _client = microsoftApi.Client;
            }
        }

        public async Task JoinMeetingAndCallParticipants(List<string> participants, Event meeting, string cleanGlobalObjectId)
        {
            var callId = await JoinMeetingIfNotInCall(meeting, cleanGlobalObjectId);

            // Invitations are skipped when the list is null or empty, but the meeting is still
            // joined.
            if (participants?.Any() == true)
                await CallParticipants(callId, participants);
        }

        public async Task<string> JoinMeetingIfNotInCall(Event meeting, string cleanGlobalObjectId)
        {
            // Matching on the clean global object id lets repeated triggers for the same meeting
            // reuse one call instead of joining it again.
            var call = _ongoingCalls["callList"].FirstOrDefault(call =>  call.CleanGlobalObjectId == cleanGlobalObjectId);
            if (call == null)
            {
                var createdCall = await JoinMeeting(meeting.OnlineMeeting.JoinUrl);
                AddCallToOngoing(meeting, createdCall.Id, cleanGlobalObjectId);
                return createdCall.Id;
            }

            return call.CallId;
        }

        public async Task DisconnectFromCall(string callId)
        {
            await _client.Communications.Calls[callId].DeleteAsync();
        }

        private async Task<Call> JoinMeeting(string joinWebUrl)
        {
            // Any exception while parsing the join URL or posting the call is logged, and the
            // method then returns null.
            Call? call = null;
            try
            {
                (var chatInfo, var meetingInfo) = JoinInfo.ParseJoinURL(joinWebUrl);

                // Requests audio only with service-hosted media, so Graph hosts the media for the
                // call.
                var incomingCallRequest = new Call
                {
                    RequestedModalities = [Modality.Audio],
                    MediaConfig = new ServiceHostedMediaConfig
                    {
                    },

                    ChatInfo = chatInfo,
                    MeetingInfo = meetingInfo,
                    TenantId = _config.BotGraphCredentials.GraphTenantId
                };

                _logger.JalviviaDebug("Trying to join call");
                call = await _client.Communications.Calls
                    .PostAsync(incomingCallRequest);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Was not able to join the call | {ex}");
            }

            return call;
        }

        public async Task CallParticipants(string callId, List<string> participants)
        {
            InvitePostRequestBody? invitePostRequestBody = null;

            var targets = new List<InvitationParticipantInfo>();
            // Each participant string becomes an invitation identity whose user id is that string.
            foreach (var participant in participants)
            {
                targets.Add(new InvitationParticipantInfo
                {
                    Identity = new IdentitySet
                    {
                        User = new Identity
                        {
                            Id = participant
                        }
                    }
                });
            }

            // Invitations are sent only after the call reaches Established; if that does not
            // happen within the default 60 seconds, the method returns without inviting or
            // logging.
            var established = await WaitForCallEstablished(callId);
            try
            {
                if (established)
                {
                    _logger.JalviviaDebug("Trying to invite participants to call with call id: {0}", new object[] { callId });
                    invitePostRequestBody = new InvitePostRequestBody
                    {
                        Participants = targets,
                    };

                    await _client.Communications.Calls[callId ?? ""].Participants.Invite.PostAsync(invitePostRequestBody);
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Failed to invite particpants to call with call id:" + callId);
            }
        }

        public void CleanOngoingCallList()
        {
            // Example: a meeting ending at 10:00 UTC stays in the list until the current UTC time
            // passes 11:00.
            _ongoingCalls["callList"].RemoveAll(x => (x.End.AddMinutes(60)) < DateTime.UtcNow);
        }

        /// <summary>
        /// Polls every 5 seconds and checks the deadline before each poll, so with the default 60
        /// seconds it makes about 13 polls before returning false.
        /// </summary>
        private async Task<bool> WaitForCallEstablished(string callId, int timeoutseconds = 60)
        {
            var waitStart = DateTime.UtcNow;
            while (true)
            {
                if (waitStart.AddSeconds(timeoutseconds) < DateTime.UtcNow)
                    return false;

                var state = await GetCallState(callId);
                if (state == Microsoft.Graph.Models.CallState.Established)
                    break;

                await Task.Delay(TimeSpan.FromSeconds(5));
            }

            return true;
        }

        private async Task<CallState?> GetCallState(string callId)
        {
            // If the request fails, the State of this empty Call (null) is returned, and the wait
            // loop treats that as not yet established and keeps polling.
            var call = new Call();
            try
            {
                call = await _client.Communications.Calls[callId].GetAsync();
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Could not get call state for call with id {callId}");
            }

            return call.State;
        }

        private void AddCallToOngoing(Event ev, string callId, string cleanGlobalObjectId)
        {
            // Start and End strings without a zone are read as UTC and kept in UTC, so the End
            // value can be compared directly with DateTime.UtcNow in CleanOngoingCallList.
            var calltoSave = new OnlineMeetingTeamsCallBridge
            {
                CallId = callId,
                CleanGlobalObjectId = cleanGlobalObjectId,
                Start = DateTime.Parse(ev.Start.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal),
                End = DateTime.Parse(ev.End.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal),
                JoinUrl = ev.OnlineMeeting.JoinUrl,
            };

            _ongoingCalls["callList"].Add(calltoSave);
        }
    }
}
