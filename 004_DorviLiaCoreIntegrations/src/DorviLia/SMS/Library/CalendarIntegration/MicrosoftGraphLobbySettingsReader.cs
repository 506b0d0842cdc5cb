/*
 * Reads Teams meeting lobby settings through Microsoft Graph to decide whether a lobby bypass is
 * needed. Initialize builds the Graph client. The lookup methods then turn a calendar alias or
 * email into a Graph user id, cached in _calendarUserIds, and query that user's online meetings
 * filtered by join URL or join meeting id. GetLobbyBypassNeededFromMeetinginfo maps the first
 * match's lobby bypass scope to true or false. TestConnection runs the same two Graph calls with a
 * dummy URL and reports permission problems as readable exceptions.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DorviLia.SMS.Library.CalendarIntegration
{
    public class MicrosoftGraphLobbySettingsReader
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Becomes true only after Initialize and is exposed through Initialized; the lookup
        /// methods do not check it.
        /// </summary>
        private bool _initizalized = false;
        private Microsoft.Graph.GraphServiceClient? _client = null;

        /// <summary>
        /// Maps a calendar alias or email to its Graph user id, so each alias normally costs one
        /// user lookup. A null or empty entry counts as a miss and is fetched again.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _calendarUserIds = new ConcurrentDictionary<string, string>();

        public MicrosoftGraphLobbySettingsReader(ILogger<MicrosoftGraphLobbySettingsReader> logger)
        {
            this._logger = logger;
        }
        public bool Initialized { get { return _initizalized; } }

        /// <summary>
        /// Can be called again to replace the client. The secret goes through
        /// EncryptionHelper.tryDecrypt before it reaches MicrosoftGraphApiClient.
        /// </summary>
        public void Initialize(string graphClientId, string graphTenantId, string graphClientSecret, string graphApiEndpoint, string graphAuthEndpoint,
            WebProxy proxy)
        {
            MicrosoftGraphApiClient microsoftGraphApiClient = new MicrosoftGraphApiClient(graphClientId, graphTenantId, EncryptionHelper.tryDecrypt(graphClientSecret), proxy, graphApiEndpoint, graphAuthEndpoint);
            this._client = microsoftGraphApiClient.Client;
            this._initizalized = true;
        }

        /// <summary>
        /// Throws with a message naming the likely missing permission. A normal return means the
        /// user lookup succeeded and the meeting query either succeeded or failed with HTTP 400.
        /// </summary>
        public async Task TestConnection(string calendar)
        {
            string id;
            try
            {
                id = await GetUserId(calendar);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Failed with '{ex.Message}' when trying to use Microsoft Graph API to get user id for the calendar id '{calendar}'. Missing 'User.Read.All' application permission? FAILING GRAPH COMMAND; 'GraphServiceClient.Users[calendarId].GetAsync'.");
                // A bad secret is recognised by its message text and reported apart from the
                // permission hint.
                if (ex.Message.Contains("Invalid client secret"))
                {
                    throw new System.Exception($"Invalid client secret");
                }
                throw new System.Exception($"Failed to get user id with Microsoft Graph API, possibly missing 'User.Read.All' application permission");
            }
            try
            {
                // The dummy join URL is only used to exercise the OnlineMeetings query for the
                // resolved user; the result is discarded.
                _ = await GetOnlineMeetingFilterByTeamsurl(id, "https://teams.microsoft.com/test");
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex) when (ex.ResponseStatusCode == 400)
            {
                // A 400 reply ends the test as a pass; only other failures are reported as
                // permission problems.
                return;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Failed with '{ex.Message}' when trying to use Microsoft Graph API to get OnlineMeeting. Missing permission 'Grant-CsApplicationAccessPolicy'?");
                if (ex.Message.Contains("No application access policy found for this app"))
                {
                    throw new System.Exception($"Failed to get OnlineMeeting, probably because application has not been granted application policy with 'Grant-CsApplicationAccessPolicy'");
                }
                throw new System.Exception($"Failed to get OnlineMeeting, possibly missing 'OnlineMeetings.Read.All' permission");
            }
        }
        #region Lobby Settings rest
        /// <summary>
        /// Requests only the id field. Returns null without a call when Initialize has not run;
        /// Graph errors propagate to the caller.
        /// </summary>
        private async Task<string> GetUserId(string calendar)
        {
            if (this._client == null)
            {
                this._logger.JalviviaWarning($"Can't get userid from Microsoft Graph since the MicrosoftGraphApiClient not initialized.");
                return null;
            }
            var response = await this._client.Users[calendar].GetAsync(x =>
            {
                x.QueryParameters.Select = ["id"];
            });
            return response.Id;
        }

        /// <summary>
        /// Returns the first meeting whose join URL matches, or null when none does. Single quotes
        /// are doubled for the OData literal, so a'b is sent as 'a''b'.
        /// </summary>
        private async Task<OnlineMeeting> GetOnlineMeetingFilterByTeamsurl(string calendarUserId, string teamsUrl)
        {
            OnlineMeetingCollectionResponse om = await this._client.Users[calendarUserId].OnlineMeetings.GetAsync(x =>
            {
                x.QueryParameters.Filter = $"JoinWebUrl eq '{teamsUrl?.Replace("'", "''")}'";
                // Opts in to enum members that Graph returns only on request, so newer lobby
                // bypass scopes arrive as real values.
                x.Headers.Add("Prefer", "include-unknown-enum-members");
            });
            return om.Value.FirstOrDefault();
        }
        /// <summary>
        /// Same as the URL lookup, but filters on joinMeetingIdSettings/joinMeetingId and uses the
        /// same quote doubling.
        /// </summary>
        private async Task<OnlineMeeting> GetOnlineMeetingFilterByTeamsmeetingid(string calendarUserId, string teamsMeetingid)
        {
            OnlineMeetingCollectionResponse om = await this._client.Users[calendarUserId].OnlineMeetings.GetAsync(x =>
            {
                x.QueryParameters.Filter = $"joinMeetingIdSettings/joinMeetingId eq '{teamsMeetingid?.Replace("'", "''")}'";
                x.Headers.Add("Prefer", "include-unknown-enum-members");
            });
            return om.Value.FirstOrDefault();
        }

        /// <summary>
        /// Synchronous wrapper that blocks the calling thread until the async lookup finishes.
        /// </summary>
        public bool GetLobbyBypassNeeded(string endpointAlias, string teamsUrl)
        {
            return GetLobbyBypassNeededByTeamsurlAsync(endpointAlias, teamsUrl).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets the OnlineMeeting for the meeting and returns if lobby bypass is needed
        /// </summary>
        /// <param name="meetingcreatorsMicrosoftUser">the meeting creators microsoft user id</param>
        /// <param name="teamsUrl">the teams url that the endpoint is or going to join</param>
        /// <returns></returns>
        public async Task<bool> IsLobbyOnCheckByTeamsurlAsync(string meetingcreatorsMicrosoftUser, string teamsUrl)
        {
            OnlineMeeting onlineMeeting = await GetOnlineMeetingFilterByTeamsurl(meetingcreatorsMicrosoftUser, teamsUrl);
            return GetLobbyBypassNeededFromMeetinginfo(onlineMeeting);
        }
        /// <summary>
        /// Gets the OnlineMeeting for the meeting using the calendar email and returns if lobby bypass is needed
        /// </summary>
        /// <param name="calendarEmail">the calendar email</param>
        /// <param name="teamsMeetingid">the teams meetingid that the endpoint is or going to join</param>
        /// <returns></returns>
        public async Task<bool> IsLobbyOnCheckByTeamsMeetingidUsingCalendarEmailAsync(string calendarEmail, string teamsMeetingid)
        {
            // we need the user id of the calendarEmail.
            _calendarUserIds.TryGetValue(calendarEmail, out string id);
            // A cache miss costs one Graph user lookup, and the result is stored even when it is
            // null.
            if (string.IsNullOrEmpty(id))
            {
                id = await GetUserId(calendarEmail);
                _calendarUserIds[calendarEmail] = id;
            }
            OnlineMeeting onlineMeeting = await GetOnlineMeetingFilterByTeamsmeetingid(id, teamsMeetingid);
            return GetLobbyBypassNeededFromMeetinginfo(onlineMeeting);
        }
        /// <summary>
        /// Returns true only for the three organization-based scopes. A missing meeting, missing
        /// settings, a missing scope or any other scope gives false.
        /// </summary>
        private bool GetLobbyBypassNeededFromMeetinginfo(OnlineMeeting onlineMeeting)
        {
            if (onlineMeeting == null || onlineMeeting.LobbyBypassSettings == null || onlineMeeting.LobbyBypassSettings.Scope == null)
            {
                return false;
            }
            var scope = onlineMeeting.LobbyBypassSettings.Scope.Value;
            if (scope == LobbyBypassScope.Organization || scope == LobbyBypassScope.OrganizationAndFederated || scope == LobbyBypassScope.OrganizationExcludingGuests)
            {
                return true;
            }
            return false;
        }

        public async Task<bool> GetLobbyBypassNeededByTeamsurlAsync(string endpointAlias, string teamsUrl)
        {
            // With no URL there is no meeting to look up, so the method returns false without
            // calling Graph.
            if (string.IsNullOrEmpty(teamsUrl))
            {
                return false;
            }

            string id;
            _calendarUserIds.TryGetValue(endpointAlias, out id);

            // Uses the same cache as the meeting-id path, so alias keys and email keys share one
            // dictionary.
            if (string.IsNullOrEmpty(id))
            {
                id = await GetUserId(endpointAlias);
                _calendarUserIds[endpointAlias] = id;
            }

            return await IsLobbyOnCheckByTeamsurlAsync(id, teamsUrl);
        }
        #endregion
    }
}
