/*
 * Adapts a Pexip bridge to the IBridge contract by turning each operation into HTTP calls, with
 * sending handled by the BridgeBase helpers ExecuteGETAsync and ExecutePOSTAsync. Status and
 * command requests go to the management API under the normalized apiBase. List reads follow the
 * meta.next link page by page, and the private parsers map each page into generic Conference and
 * Participant objects. Layout changes use the client API on the conference's media node instead,
 * and must run in order: request a token, post the override with it, then release it. The
 * capability flags on the class are copied into every mapped object so callers know which controls
 * apply.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.ConferenceControl.Models.DTO.Pexip;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

namespace DorviLia.ConferenceControl.Models.Bridge
{
    /// <summary>
    /// Bridge adapter for Pexip. The constructor normalizes apiBase once. Every address getter
    /// after that relies on apiBase ending in "/api" with no trailing slash.
    /// </summary>
    public class BridgePexip : BridgeBase, IBridge
    {
        /// <summary>
        /// Management API templates. {0} is always the normalized apiBase, so a path such as
        /// "/admin/status/v1/conference/" ends up directly under "…/api". The limit values set the
        /// page size the bridge returns before meta.next has to be followed.
        /// </summary>
        private string allConferencesAddress = "{0}/admin/status/v1/conference/?limit=250";
        private string allLocationsAddress = "{0}/admin/status/v1/system_location/?limit=50";
        private string conferenceAddress = "{0}/admin/status/v1/conference/{1}/";
        /// <summary>
        /// Filters participants by conference name and takes 10 per page, so a conference with 25
        /// participants needs three requests in GetConferenceParticipantsAsync.
        /// </summary>
        private string conferenceParticipantsAddress = "{0}/admin/status/v1/participant/?conference={1}&limit=10";
        private string conferenceDisconnectAddress = "{0}/admin/command/v1/conference/disconnect/";
        /// <summary>
        /// The participant overview takes up to 750 per page, so most bridges answer in a single
        /// request.
        /// </summary>
        private string participantAddress = "{0}/admin/status/v1/participant/?limit=750";
        private string participantMuteAddress = "{0}/admin/command/v1/participant/mute/";
        private string participantUnMuteAddress = "{0}/admin/command/v1/participant/unmute/";
        private string participantDialAddress = "{0}/admin/command/v1/participant/dial/";
        private string participantDisconnectAddress = "{0}/admin/command/v1/participant/disconnect/";
        private string participantStatisticsAddress = "{0}/admin/status/v1/participant/{1}/media_stream/";
        private string allVMRsAddress = "{0}/admin/configuration/v1/conference/?limit=10";
        /// <summary>
        /// The name__contains filter does a substring match on VMR names, while vmrAddress below
        /// asks for an exact name with limit=1.
        /// </summary>
        private string allVMRsAddressWithNameFilter = "{0}/admin/configuration/v1/conference/?limit=10&name__contains={1}";
        private string vmrAddress = "{0}/admin/configuration/v1/conference/?limit=1&name={1}";
        private string lockingConfAddress = "{0}/admin/command/v1/conference/lock/";
        private string unlockingConfAddress = "{0}/admin/command/v1/conference/unlock/";

        /// <summary>
        /// Client API templates. They are built on the media node host, not on apiBase: {0} is the
        /// scheme plus "://", {1} the media node host, {2} the conference alias, {3} the token.
        /// </summary>
        private string receiveConferenceSubscriptionTokenAddress = "{0}{1}/api/client/v2/conferences/{2}/request_token";
        private string releseConferenceTokenAddress = "{0}{1}/api/client/v2/conferences/{2}/release_token?token={3}";
        private string overrideConfLayoutAddress = "{0}{1}/api/client/v2/conferences/{2}/override_layout?token={3}";

        /// <summary>
        /// Dial-out protocols offered on every parsed conference, as wire value to display text.
        /// The lowercase keys are the form ParticipantInviteAsync sends, and it falls back to "sip"
        /// when no protocol is given.
        /// </summary>
        private readonly Dictionary<string, string> protocols = new Dictionary<string, string>() {
            { "sip", "SIP" },
            { "h323", "H323" },
            { "mssip", "Lync / Skype for Business (MS-SIP)"},
            { "rtmp", "RTMP" },
            { "gms", "Google Hangouts Meet" }
        };

        /// <summary>
        /// Layout codes offered on every parsed conference, as code to display text. A chosen code
        /// is what ConferenceLayoutAsync sends as the forced layout.
        /// </summary>
        private readonly Dictionary<string, string> layouts = new Dictionary<string, string>()
        {
            { "1:0", "Main speaker only" },
            { "1:7", "Main speaker and up to 7 previous speakers" },
            { "1:21", "Main speaker and up to 21 previous speakers" },
            { "2:21", "Two speakers and up to 21 previous speakers" },
            { "4:0", "Equal size layout, up to a maximum of 4 speakers"}
        };

        /// <summary>
        /// Runs the base constructor first so apiBase is set, then normalizes it before any address
        /// can be built from it.
        /// </summary>
        public BridgePexip(string id, string name, string ApiBase, string Username, string Password, ILogger logger, System.Net.Http.IHttpClientFactory httpClientFactory) : base(ApiBase, Username, Password, logger, httpClientFactory)
        {
            CleanApiBase();

            Id = id;
            Name = name;
        }

        private void CleanApiBase()
        {
            if (string.IsNullOrEmpty(apiBase))
                return;

            apiBase = apiBase.Trim('/');

            if (!apiBase.Contains("/api"))
                apiBase += "/api";
        }

        /// <summary>
        /// Identifier passed in by the caller. ParseConterence and ParseParticipants stamp it on
        /// every object they build, so results can be traced back to this bridge.
        /// </summary>
        public string Id { get; }

        public string Name { get; }
        /// <summary>
        /// Capability flags read by callers. ParseConterence and ParseParticipants copy the
        /// speaker, camera, mic and locking flags into each object they create. Of the management
        /// flags, only mic and locking control are enabled here.
        /// </summary>
        public bool SupportsLayoutManagement => false;

        public bool SupportsMicManagement => true;

        public bool SupportsSpeakerManagement => false;

        public bool SupportsCameraManagement => false;

        public bool SupportsNodeDiscovery => false;

        /// <summary>
        /// The conference name is required because participant lookups and VMR lookups are keyed by
        /// name, not by id.
        /// </summary>
        public bool ConferenceNameRequired => true;

        /// <summary>
        /// With this true, the overview from GetParticipantOverviewAsync is treated as enough, and
        /// per-participant statistics come separately from GetParticipantDetailsAsync.
        /// </summary>
        public bool ParticipantOverviewIsSufficient => true;

        public bool ParticipantContainsStatistics => false;

        public bool SupportsLockingControl => true;

        #region Addresses
        /// <summary>
        /// Each getter fills one template with apiBase. The ones that take a name pass it through
        /// WebUtility.UrlEncode so spaces and reserved characters survive in the query.
        /// </summary>
        private string GetAllConferencesAddress()
        {
            return string.Format(allConferencesAddress, apiBase);
        }
        private string GetAllParticipantsAddress()
        {
            return string.Format(participantAddress, apiBase);
        }
        private string GetAllLocationsAddress()
        {
            return string.Format(allLocationsAddress, apiBase);
        }
        private string GetConferenceAddress(string ConferenceId)
        {
            return string.Format(conferenceAddress, apiBase, ConferenceId);
        }
        private string GetLockingConferenceAddress()
        {
            return string.Format(lockingConfAddress, apiBase);
        }
        private string GetUnlockingConferenceAddress()
        {
            return string.Format(unlockingConfAddress, apiBase);
        }
        /// <summary>
        /// The conference name becomes a query value. Example: "Team Room" is encoded by
        /// WebUtility.UrlEncode as "Team+Room".
        /// </summary>
        private string GetConferenceParticipantsAddress(string ConferenceName)
        {
            return string.Format(conferenceParticipantsAddress, apiBase, WebUtility.UrlEncode(ConferenceName));
        }
        private string GetConferenceDisconnectAddress()
        {
            return string.Format(conferenceDisconnectAddress, apiBase);
        }
        private string GetConferenceLayoutOverrideAddress(string conferenceAlias, string mediaNode, string token)
        {
            Uri apiUri = new Uri(apiBase);

            //construct a base for a cconst string URI -> e.g. item1
            string schemeDelimiter = apiUri.Scheme + Uri.SchemeDelimiter;
            string mediaNodeFqdn = Helpers.Helpers.StripUri(mediaNode);

            return string.Format(overrideConfLayoutAddress, new object[] { schemeDelimiter, mediaNodeFqdn, conferenceAlias, token });
        }

        /// <summary>
        /// Builds the token request URL on the media node, with the same scheme rule as the layout
        /// override address. No token is involved yet, because this call is how one is obtained.
        /// </summary>
        private string GetReciveConferenceSubscriptionTokenAddress(string conferenceAlias, string mediaNode)
        {
            Uri apiUri = new Uri(apiBase);

            //construct a base for a cconst string URI -> e.g. item1
            string schemeDelimiter = apiUri.Scheme + Uri.SchemeDelimiter;
            string mediaNodeFqdn = Helpers.Helpers.StripUri(mediaNode);

            return string.Format(receiveConferenceSubscriptionTokenAddress, schemeDelimiter, mediaNodeFqdn, conferenceAlias);
        }

        /// <summary>
        /// Unlike the other two client addresses, this getter does not strip mediaNode itself. Its
        /// only caller, ReleaseConferenceToken, has already run Helpers.StripUri on the node.
        /// </summary>
        private string GetConferenceReleaseTokenAddress(string conferenceAlias, string mediaNode, string token)
        {
            Uri apiUri = new Uri(apiBase);
            
            //construct a base for a const string URI -> e.g. item1
            string schemeDelimiter = apiUri.Scheme + Uri.SchemeDelimiter;
                                    
            return string.Format(releseConferenceTokenAddress, new object[] { schemeDelimiter, mediaNode, conferenceAlias, token }); // real request: <proto>://item1/
        }

        private string GetParticipantMuteAddress()
        {
            return string.Format(participantMuteAddress, apiBase);
        }
        private string GetParticipantUnMuteAddress()
        {
            return string.Format(participantUnMuteAddress, apiBase);
        }
        private string GetParticipantDisconnectAddress()
        {
            return string.Format(participantDisconnectAddress, apiBase);
        }
        private string GetParticipantDialAddress()
        {
            return string.Format(participantDialAddress, apiBase);
        }
        private string GetParticipantStatisticsAddress(string ParticipantId)
        {
            return string.Format(participantStatisticsAddress, apiBase, ParticipantId);
        }
        private string GetAllVMRsAddress()
        {
            return string.Format(allVMRsAddress, apiBase);
        }
        private string GetAllVMRsAddressWithNameFilter(string Filter)
        {
            return string.Format(allVMRsAddressWithNameFilter, apiBase, WebUtility.UrlEncode(Filter));
        }
        private string GetVMRAddress(string VMRName)
        {
            return string.Format(vmrAddress, apiBase, WebUtility.UrlEncode(VMRName));
        }
        #endregion

        /// <summary>
        /// Returns dial-out locations as name-to-name pairs. Only one page of up to 50 locations is
        /// read, with no meta.next handling.
        /// </summary>
        public async Task<Dictionary<string, string>> GetDialOutNodesAsync()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            string json = await ExecuteGETAsync(GetAllLocationsAddress());
            LocationListContainer locations = JsonConvert.DeserializeObject<LocationListContainer>(json);
            // Dictionary.Add throws ArgumentException if two qualifying locations share a name,
            // because the name is used as both key and value.
            foreach (LocationListContainer.Object location in locations.objects)
            {
                //Add nodes based on permissions
                if (location.max_audio_calls != 0 || location.max_full_hd_calls != 0 || location.max_hd_calls != 0 || location.max_sd_calls != 0)
                {
                    ret.Add(location.name, location.name); //Take the name of the node as the DialOut Location. No UUID necessary for Pexip (yet to see if UUID is needed for media nodes)
                }
            }

            return ret;
        }

        /// <summary>
        /// Collects every running conference across all pages, mapping each one through
        /// ParseConterence.
        /// </summary>
        public async Task<List<Conference>> GetConferencesAsync()
        {
            List<Conference> ret = new List<Conference>();
            // The first page is fetched before the loop so that the loop body can always map the
            // current page before deciding whether to fetch another.
            string json = await ExecuteGETAsync(GetAllConferencesAddress());
            ConferenceListContainer Conferences = JsonConvert.DeserializeObject<ConferenceListContainer>(json);
            bool continueProcessingPages = true;

            //Pageing Support, if result contains "next" api item
            while (continueProcessingPages)
            {
                // Map pexip conference objects to generic Conference
                foreach (ConferenceListContainer.Object pexipConference in Conferences.objects)
                {
                    Conference newConference = ParseConterence(pexipConference);

                    ret.Add(newConference);
                }

                //Get the next item
                if (Conferences.meta.next != null)
                {
                    // meta.next holds a path that already includes "/api", and apiBase ends in
                    // "/api". Removing "/api" from the path avoids doubling it. Example:
                    // "/api/admin/status/v1/conference/?limit=250&offset=250" becomes apiBase +
                    // "/admin/status/v1/conference/?limit=250&offset=250". Replace removes every
                    // occurrence, not only the leading one.
                    string nextConferenceAddress = string.Format("{0}{1}", apiBase, Conferences.meta.next.ToString().Replace("/api", ""));
                    json = await ExecuteGETAsync(nextConferenceAddress);
                    Conferences = JsonConvert.DeserializeObject<ConferenceListContainer>(json);
                }
                else
                {
                    continueProcessingPages = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// The full list already carries every mapped field, so the overview reuses it without
        /// another kind of request.
        /// </summary>
        public Task<List<Conference>> GetConferenceOverviewAsync()
        {
            return GetConferencesAsync();
        }

        /// <summary>
        /// One running conference by its bridge id, mapped like the entries of the full list.
        /// </summary>
        public async Task<Conference> GetConferenceAsync(string ConferenceId)
        {
            // Reads a single conference resource by id and deserializes it straight into one list
            // entry type, so it shares ParseConterence with the paged list.
            string json = await ExecuteGETAsync(GetConferenceAddress(ConferenceId));
            return ParseConterence(JsonConvert.DeserializeObject<ConferenceListContainer.Object>(json));
        }

        /// <summary>
        /// !!!!!!!! Not necessary for Pexip (doesn't harm either)
        /// Get a detailed overview of all participants on the Bridge
        /// </summary>
        /// <returns>List of Participants</returns>
        public async Task<List<Participant>> GetParticipantOverviewAsync()
        {
            // Same paging loop as GetConferencesAsync, but over all participants on the bridge.
            // Participants holding no license are filtered out only after all pages are gathered.
            List<Participant> ret = new List<Participant>();
            string json = await ExecuteGETAsync(GetAllParticipantsAddress());
            ParticipantListContainer Participants = JsonConvert.DeserializeObject<ParticipantListContainer>(json);
            bool continueProcessingPages = true;

            //Pageing Support, if result contains "next" api item
            while (continueProcessingPages)
            {
                // Map pexip participant objects to generic Participant
                ret.AddRange(ParseParticipants(Participants));

                //Get the next item
                if (Participants.meta.next != null)
                {
                    string nextParticipantAddress = string.Format("{0}{1}", apiBase, Participants.meta.next.ToString().Replace("/api", ""));
                    json = await ExecuteGETAsync(nextParticipantAddress);
                    Participants = JsonConvert.DeserializeObject<ParticipantListContainer>(json);
                }
                else
                {
                    continueProcessingPages = false;
                }
            }

            // Removal runs after paging completes, so the license filter sees every participant
            // from every page.
            RemoveRoasterListOnlyParticipants(ret);

            return ret;
        }

        /// <summary>
        /// !!!!!!!! Necessary for Pexip: Get in depth statistics data of all participants separately
        /// Statistics only available via extra call
        /// </summary>
        /// <param name="participantId">Bridge participant id</param>
        /// <returns>A fully loaded participant object</returns>
        public async Task<Participant> GetParticipantDetailsAsync(string participantId)
        {
            // The media_stream resource returns one entry per stream. The resulting Participant
            // carries only the statistics fields set in ParseParticipantStatistics; its Id and
            // other identity fields are not filled in here.
            string resultJson = await ExecuteGETAsync(GetParticipantStatisticsAddress(participantId));
            var participantStats = JsonConvert.DeserializeObject<DorviLia.ConferenceControl.Models.DTO.Pexip.ParticipantStatisticsContainer>(resultJson);
            return ParseParticipantStatistics(participantStats);
        }

        /// <summary>
        /// Removes, in place, every participant whose LicenseCount is below 1, such as roster-only
        /// entries with a count of 0. Matches are gathered first and then removed, so the list
        /// being filtered is never changed while the query over it is being enumerated.
        /// </summary>
        private void RemoveRoasterListOnlyParticipants(List<Participant> participants)
        {
            //filter list for participants having a liscense count of 0 (signaling roaster information system only)
            List<Participant> leftRoaster = participants.Where(part => part.LicenseCount < 1).ToList();
            
            //remove participats that are part of the roaster to only serve real sessions to conference control
            if (leftRoaster != null && leftRoaster.Count() > 0)
            {   for(int i = leftRoaster.Count()-1; i >= 0; i--)
                {
                    if (leftRoaster[i] != null)
                    {
                        // List.Remove takes out the first element that equals the given
                        // participant. Walking the matches from last to first does not change
                        // which elements are removed.
                        participants.Remove(leftRoaster[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Participants are selected by the URL-encoded conference name in the query. Pages of 10
        /// are followed through meta.next, as in the other paged reads, and entries without a
        /// license are dropped at the end.
        /// </summary>
        public async Task<List<Participant>> GetConferenceParticipantsAsync(string ConferenceId, string ConferenceName)
        {
            List<Participant> ret = new List<Participant>();
            string json = await ExecuteGETAsync(GetConferenceParticipantsAddress(ConferenceName));
            ParticipantListContainer Participants = JsonConvert.DeserializeObject<ParticipantListContainer>(json);
            bool continueProcessingPages = true;

            //Pageing Support, if result contains "next" api item
            while (continueProcessingPages)
            {
                ret.AddRange(ParseParticipants(Participants));

                //Get the next item
                if (Participants.meta.next != null)
                {
                    string nextParticipantAddress = string.Format("{0}{1}", apiBase, Participants.meta.next.ToString().Replace("/api", ""));
                    json = await ExecuteGETAsync(nextParticipantAddress);
                    Participants = JsonConvert.DeserializeObject<ParticipantListContainer>(json);
                }
                else
                {
                    continueProcessingPages = false; //Escape this loop when there is no next in the results message
                }
            }

            RemoveRoasterListOnlyParticipants(ret);

            return ret;
        }

        /// <summary>
        /// Starts nothing on the bridge and sends no request. The VMR id is returned unchanged as
        /// the conference id.
        /// </summary>
        public Task<string> ConferenceStartAsync(string VMRId, string VMRName)
        {
            return Task.FromResult(VMRId);
        }

        /// <summary>
        /// Posts {"conference": id} to the disconnect command, which ends the whole conference, not
        /// a single participant.
        /// </summary>
        public Task ConferenceCloseAsync(string ConferenceId, string ConferenceName)
        {
            //Generate Payload
            var payload = new { conference = ConferenceId };

            //Post Payload
            string payloadJson = JsonConvert.SerializeObject(payload);

            return ExecutePOSTAsync(GetConferenceDisconnectAddress(), payloadJson);
        }

        /// <summary>
        /// Builds the dial payload in one of two ways. Teams meetings use ConfCallDestination as
        /// the alias. Other meetings resolve the alias by looking up the VMR named ConferenceName.
        /// Both send the destination URI, the protocol ("sip" when Protocol is null), the chosen
        /// location as system_location, and the guest role, then post to the dial command.
        /// </summary>
        public async Task ParticipantInviteAsync(string ConferenceId, string ConferenceName, string Uri, 
            string Bandwidth, string Node, string Protocol, string ConfCallDestination, BasicmeetingtypeEnum MeetingType)
        {
            object payload = null;
            string payloadJson;

            if (ConnectMeetingTypeIdentifier.IsTeamsMeeting(MeetingType))
            {
                // MeetingType is Teams - Read Call Destination from ConfCallDestination
                // NOTE: Uses the Conferences Key/Alias instead of ConferenceName (will be VMR name)

                payload = new
                {
                    conference_alias = ConfCallDestination, 
                    destination = Uri,
                    protocol = Protocol ?? "sip",
                    system_location = Node, //Use the dial out node, from dropdown of available nodes, as ingress node for the dial out
                    role = "guest"
                };
            }
            else
            {
                // MeetingType is not Teams - Read Call Destination from VMR
                // NOTE: User the Conferences Name as Pexip VMRs Alias will be furnished with the full domain name

                string json = await ExecuteGETAsync(GetVMRAddress(ConferenceName));
                VMRListContainer vmrs = JsonConvert.DeserializeObject<VMRListContainer>(json);
                // The first alias of the VMR is used only when the exact-name lookup returns
                // exactly one VMR and that VMR has at least one alias.
                if(vmrs.objects.Count == 1 && vmrs.objects[0].aliases.Count > 0)
                {
                    string alias = vmrs.objects[0].aliases[0].alias;

                    // Dial out the participant using the conference name
                    payload = new
                    {
                        conference_alias = alias,
                        destination = Uri,
                        protocol = Protocol ?? "sip",
                        system_location = Node, //Use the dial out node, from dropdown of available nodes, as ingress node for the dial out
                        role = "guest"
                    };
                }
            }

            //Post Payload
            payloadJson = JsonConvert.SerializeObject(payload);
            await ExecutePOSTAsync(GetParticipantDialAddress(), payloadJson);
        }

        /// <summary>
        /// Posts {"participant_uuid": id} to the participant disconnect command, which drops only
        /// that participant.
        /// </summary>
        public Task ParticipantDisconnectAsync(string ParticipantId)
        {
            //Generate Payload
            var payload = new { participant_uuid = ParticipantId };

            //Post Payload
            string payloadJson = JsonConvert.SerializeObject(payload);

            return ExecutePOSTAsync(GetParticipantDisconnectAddress(), payloadJson);
        }

        /// <summary>
        /// Synchronous variant that reports success without sending any request.
        /// </summary>
        public bool ParticipantSpeaker(string ParticipantId, bool Active)
        {
            return true;
            //Pexip doesn't have a Roster/Speaker hard lock on participants
        }

        public bool ParticipantVideo(string ParticipantId, bool Active)
        {
            return true;
            //Pexip doesn't have a camera mute
        }
        /// <summary>
        /// Active means the microphone should be live. Example: Active true posts to the unmute
        /// command, and false posts to the mute command. Both send the same participant_uuid
        /// payload.
        /// </summary>
        public Task ParticipantMicAsync(string ParticipantId, bool Active)
        {
            string requestAddress = Active ? GetParticipantUnMuteAddress() : GetParticipantMuteAddress();

            //Generate Payload
            var payload = new { participant_uuid = ParticipantId };

            //Post Payload
            string payloadJson = JsonConvert.SerializeObject(payload);

            return ExecutePOSTAsync(requestAddress, payloadJson);
        }

        public Task ParticipantSpeakerAsync(string ParticipantId, bool Active)
        {
            //Pexip doesn't have a Roster/Speaker hard lock on participants, so do nothing here
            return Task.CompletedTask; //Return an empty Task, so this can still be awaited, but we don't care about it
        }

        public Task ParticipantVideoAsync(string ParticipantId, bool Active)
        {
            //Pexip doesn't have a camera mute, so do nothing here
            return Task.CompletedTask; //Return an empty Task, so this can still be awaited, but we don't care about it
        }

        /// <summary>
        /// Accepts any layout request for a participant without contacting the bridge.
        /// </summary>
        public bool ParticipantLayout(string ParticipantId, string Parameter)
        {
            return true;
        }

        /// <summary>
        /// Asks the media node for a client API token for the given alias. The body is the empty
        /// JSON object "{}". A non-success status makes EnsureSuccessStatusCode throw
        /// HttpRequestException before the body is read. On success, the token is read from
        /// result.token.
        /// </summary>
        public async Task<string> GetConferenceSubscriptionToken(string conferenceAlias, string mediaNode)
        {
            //No need for anything in the payload of the POST Request although they need to exist (otherwise ExcecutePost is unparseable with JSON?)
            var payload = new { };

            string payloadJson = JsonConvert.SerializeObject(payload);
            string resStrReceivedToken = GetReciveConferenceSubscriptionTokenAddress(conferenceAlias, mediaNode);

            var response = await ExecutePOSTAsync(resStrReceivedToken, payloadJson);
            response.EnsureSuccessStatusCode(); //Throws Excpetion when it doesn't get a positive status code
            
            var responseString = await response.Content.ReadAsStringAsync();
            
            ConferenceSubscriptionToken returnedTokenInfoDto = JsonConvert.DeserializeObject<ConferenceSubscriptionToken>(responseString);
            return returnedTokenInfoDto.result.token;
        }

        /// <summary>
        /// Hands a token back to the media node. The token travels in the query string, so the POST
        /// body stays the empty object "{}".
        /// </summary>
        public async Task ReleaseConferenceToken(string conferenceAlias, string mediaNode, string token)
        {
            //no payload - not needed to tranfer anything here
            var payload = new { };

            string payloadJson = JsonConvert.SerializeObject(payload);
            string mediaNodeFqdn = Helpers.Helpers.StripUri(mediaNode);

            string resStrRevokeSubscription = GetConferenceReleaseTokenAddress(conferenceAlias, mediaNodeFqdn, token);
            await ExecutePOSTAsync(resStrRevokeSubscription, payloadJson);
        }

        /// <summary>
        /// Maps one conference status object. Name doubles as Key and VMRId. Start is parsed as
        /// UTC, with a string that has no offset treated as UTC. DurationSeconds is whole seconds
        /// since start, truncated. Example: start 10:00:00Z and now 10:05:30.7Z give 330.
        /// </summary>
        private Conference ParseConterence(ConferenceListContainer.Object o)
        {
            Conference ret = new Conference();
            ret.AddBridgeId(Id);

            ret.Id = o.id;
            ret.Name = o.name;
            ret.Key = o.name;
            ret.VMRId = o.name; //Conference Name and VMR Name are identical for Pexip
            ret.Start = DateTime.Parse(o.start_time, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            ret.DurationSeconds = (int)(DateTime.UtcNow - ret.Start).TotalSeconds;
            ret.IsAdhocCall = false; //There are no adhocs in Pexip
            ret.IsGatewayCall = o.service_type == "gateway";
            ret.SupportsSpeakerControl = SupportsSpeakerManagement;
            ret.SupportsCamControl = SupportsCameraManagement;
            ret.SupportsMicControl = SupportsMicManagement;
            ret.ConferenceDetailsLoaded = true;
            ret.IsLocked = o.is_locked;
            ret.SupportsLockingControl = SupportsLockingControl;
            ret.SupportsDialOutBandwidth = false; //Not supported!
            // Tells callers that the outgoing node for a dial-out is chosen by a field named
            // location, which matches the system_location that ParticipantInviteAsync sends.
            ret.NodeOverride = "location"; //The Parameter that decides the outgoing node for participants dialed out on Pexip is location, not node
            ret.IsMCUMeeting = true;
            ret.McuName = "Pexip";

            //Loop throug all protocols, add to protocols list
            foreach (var protocol in protocols)
            {
                // Every conference gets its own entries copied from the shared protocols and
                // layouts tables, so changing one conference's options leaves the tables
                // untouched.
                ret.AvailableDialOutProtocols.Add(protocol.Key, protocol.Value);
            }

            //Loop through Layouts, add to layouts list
            foreach (var layout in layouts)
            {
                ret.AvailableLayouts.Add(layout.Key, layout.Value);
            }

            return ret;
        }

        /// <summary>
        /// Maps one page of participant status objects, in bridge order, into Participant objects
        /// with overview data only.
        /// </summary>
        private List<Participant> ParseParticipants(ParticipantListContainer Participants)
        {
            List<Participant> ret = new List<Participant>();

            // Map pexip participant objects to generic Participant
            foreach (ParticipantListContainer.Object pexipParticipant in Participants.objects)
            {
                Participant p = new Participant();

                p.BridgeId = Id;
                p.Id = pexipParticipant.id;
                p.ConferenceKey = pexipParticipant.conference;
                // RemoveUriPrefix drops a leading sip:, h323: or e164: scheme so that names and
                // addresses show as plain aliases.
                p.Name = RemoveUriPrefix(pexipParticipant.display_name);
                p.Address = RemoveUriPrefix(pexipParticipant.participant_alias);
                p.Node = pexipParticipant.system_location;
                p.MediaNode = pexipParticipant.media_node; 
                p.DestinationAddress = RemoveUriPrefix(pexipParticipant.destination_alias);
                p.SourceAddress = RemoveUriPrefix(pexipParticipant.source_alias);
                // Only the exact value "in" maps to "incoming". Every other value, null included,
                // is reported as "outgoing".
                p.Direction = pexipParticipant.call_direction == "in" ? "incoming" : "outgoing"; //in = incoming
                p.LicenseCount = pexipParticipant.license_count;

                // A null connect_time marks a participant that is not connected yet. It gets Start
                // set to now and a duration of 0 instead of a parsed time.
                if (pexipParticipant.connect_time != null)
                {
                    p.Start = DateTime.Parse(pexipParticipant.connect_time, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    p.DurationSeconds = (int)(DateTime.UtcNow - p.Start).TotalSeconds;
                    p.IsConnected = true;
                }
                else
                {
                    p.Start = DateTime.UtcNow;
                    p.DurationSeconds = 0;
                    p.IsConnected = false;
                }

                p.MicMuted = pexipParticipant.is_muted;
                p.SpeakersMuted = false; //we don't have a hard lock for this in Pexip
                p.CamMuted = false; //No camera mute in Pexip
                p.PresentationOn = pexipParticipant.is_presenting;

                p.Layout = "";
                p.SupportsCamControl = SupportsCameraManagement;
                p.SupportsMicControl = SupportsMicManagement;
                p.SupportsSpeakerControl = SupportsSpeakerManagement;

                //Set defaults here. Load details later
                p.AudioTx_PacketLoss = "0";
                p.AudioTx_Jitter = "0";
                p.AudioTx_RoundTrip = "";
                p.AudioTx_BitRate = "0";

                p.AudioRx_PacketLoss = "0";
                p.AudioRx_Jitter = "0";
                p.AudioRx_BitRate = "0";

                // Return participant overview without real statistics -> Details Load property set to true
                p.ParticipantDetailsLoaded = true;

                ret.Add(p);
            }

            return ret;
        }

        /// <summary>
        /// Parse Statistics to participant details
        /// </summary>
        /// <param name="stats"></param>
        /// <returns></returns>
        private Participant ParseParticipantStatistics(DorviLia.ConferenceControl.Models.DTO.Pexip.ParticipantStatisticsContainer stats)
        {
            // For each kind, the first stream whose type equals "video" or "audio", ignoring case,
            // is used. If a kind has no stream, all its fields are set to "0", and round trip is
            // always empty because the bridge data used here has no such value.
            Participant ret = new Participant();

            ParticipantStatisticsContainer.Object videoObject = stats.objects.Where(o => o.type.ToLower() == "video").FirstOrDefault();
            ParticipantStatisticsContainer.Object audioObject = stats.objects.Where(o => o.type.ToLower() == "audio").FirstOrDefault();

            if (videoObject != null)
            {
                ret.VideoTx_PacketLoss = videoObject.tx_packet_loss.ToString();
                ret.VideoTx_Jitter = videoObject.tx_jitter.ToString();
                ret.VideoTx_RoundTrip = ""; //no round trip time available for Pexip
                ret.VideoTx_BitRate = videoObject.tx_bitrate.ToString();

                ret.VideoRx_PacketLoss = videoObject.rx_packet_loss.ToString();
                ret.VideoRx_Jitter = videoObject.rx_jitter.ToString();
                ret.VideoRx_BitRate = videoObject.rx_bitrate.ToString();
            }
            else
            {
                ret.VideoTx_PacketLoss = "0";
                ret.VideoTx_Jitter = "0";
                ret.VideoTx_RoundTrip = "";
                ret.VideoTx_BitRate = "0";

                ret.VideoRx_PacketLoss = "0";
                ret.VideoRx_Jitter = "0";
                ret.VideoRx_BitRate = "0";
            }

            if (audioObject != null)
            {
                ret.AudioTx_PacketLoss = audioObject.tx_packet_loss.ToString();
                ret.AudioTx_Jitter = audioObject.tx_jitter.ToString();
                ret.AudioTx_RoundTrip = ""; //no round trip time available for Pexip

                ret.AudioTx_BitRate = audioObject.tx_bitrate.ToString();

                ret.AudioRx_PacketLoss = audioObject.rx_packet_loss.ToString();
                ret.AudioRx_Jitter = audioObject.rx_jitter.ToString();
                ret.AudioRx_BitRate = audioObject.rx_bitrate.ToString();
            }
            else
            {
                ret.AudioTx_PacketLoss = "0";
                ret.AudioTx_Jitter = "0";
                ret.AudioTx_RoundTrip = "";
                ret.AudioTx_BitRate = "0";

                ret.AudioRx_PacketLoss = "0";
                ret.AudioRx_Jitter = "0";
                ret.AudioRx_BitRate = "0";
            }
            return ret;
        }


        /// <summary>
        /// Strips at most one leading scheme, matched without regard to case. Example:
        /// "SIP:alice@host" becomes "alice@host", while "sip:h323:x" becomes "h323:x". Null and
        /// empty strings are returned as they are.
        /// </summary>
        private string RemoveUriPrefix(string uri)
        {
            if (string.IsNullOrEmpty(uri))
                return uri;

            string[] prefixesToRemove = { "sip:", "h323:", "e164:" };

            foreach (var prefix in prefixesToRemove)
            {
                if (uri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return uri.Substring(prefix.Length);
            }

            return uri;
        }


        /// <summary>
        /// Both directions send the same {"conference": id} body. Only the command path differs:
        /// lock when locked is true, unlock otherwise.
        /// </summary>
        public Task SetConferenceLockAsync(string conferenceId, bool locked)
        {
            string requestAddress = locked ? GetLockingConferenceAddress() : GetUnlockingConferenceAddress();
            var payload = new { conference = conferenceId };
            string payloadJson = JsonConvert.SerializeObject(payload);

            return ExecutePOSTAsync(requestAddress, payloadJson);
        }

        /// <summary>
        /// Wraps the layout code in a single-element list. Example: "1:7" serializes as
        /// [{"layout":"1:7"}] inside forced_layouts.
        /// </summary>
        private List<Object> CreatePayloadForLayoutOverride(string confLayout)
        {
            List<Object> forcedConferenceLayut = new List<Object>();
            
            var forcedLayout = new { layout = confLayout };
            forcedConferenceLayut.Add(forcedLayout);

            return forcedConferenceLayut;
        }

        /// <summary>
        /// The override URL needs a live token, so the token request must come first. The override
        /// then posts {"forced_layouts":[{"layout":…}]} to the media node. The token is released
        /// only after the override call returns.
        /// </summary>
        public async Task ConferenceLayoutAsync(ConferenceLayoutParams confLayoutParams)
        {
            string receivedSubscriptionToken = await GetConferenceSubscriptionToken(confLayoutParams.ConferenceAlias, confLayoutParams.ConferenceMediaNode);
            string resStrLayoutOverride = GetConferenceLayoutOverrideAddress(confLayoutParams.ConferenceAlias, confLayoutParams.ConferenceMediaNode, receivedSubscriptionToken);

            var payload = new { forced_layouts = CreatePayloadForLayoutOverride(confLayoutParams.Layout) };

            string payloadJson = JsonConvert.SerializeObject(payload);
            await ExecutePOSTAsync(resStrLayoutOverride, payloadJson);

            await ReleaseConferenceToken(confLayoutParams.ConferenceAlias, confLayoutParams.ConferenceMediaNode, receivedSubscriptionToken);
        }
    }
}
