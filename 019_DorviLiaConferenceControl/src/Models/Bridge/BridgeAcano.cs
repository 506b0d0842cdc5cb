/*
 * Talks to a conference bridge's XML REST API. It builds request URLs from the normalized base
 * address and the templates below, sends them through the inherited HTTP helpers, and passes the
 * XML replies to an AcanoXmlParser created with this instance. List reads page through results ten
 * at a time, and the "total" attribute of the first page decides how many more requests follow.
 * Some reads fetch a list and then request each item's own resource concurrently, finishing the
 * whole page before moving on. Control actions send key=value bodies with POST, PUT or DELETE and
 * complete once the bridge answers with a success status.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.ConferenceControl.Parsers;
using System.Xml.Linq;

namespace DorviLia.ConferenceControl.Models.Bridge
{
    /// <summary>
    /// One bridge identified by Id; every URL helper reads apiBase, so the constructor must run
    /// CleanApiBase after the base constructor has stored the raw address.
    /// </summary>
    public class BridgeAcano : BridgeBase, IBridge
    {
        /// <summary>
        /// Number of items requested per page; the paging loops advance their offset by this same
        /// amount.
        /// </summary>
        private int allCallsPageSize = 10;
        /// <summary>
        /// Page size for call leg listings, used both for the bridge-wide leg list and for the legs
        /// of a single call.
        /// </summary>
        private int allParticipantsPageSize = 10;
        /// <summary>
        /// Each template takes the cleaned base address as {0}; the remaining placeholders are ids,
        /// page sizes and offsets filled in by the Get...Address helpers below.
        /// </summary>
        private string allCallsAddress = "{0}/calls?limit={1}&offset={2}";
        private string singleCallsLegAddress = "{0}/calllegs/{1}";
        private string callLegsAddress = "{0}/calllegs?limit={1}&offset={2}";
        private string singleCallAddress = "{0}/calls/{1}";
        private string conferenceCallLegsAddress = "{0}/calls/{1}/calllegs";
        private string conferenceCallLegsAddressPaging = "{0}/calls/{1}/calllegs?limit={2}&offset={3}";
        private string callBridgesAddress = "{0}/callbridges";
        private string callBridgeDetailsAddress = "{0}/callbridges/{1}";
        /// <summary>
        /// The trailing "*" addresses every participant of the call at once, which is how
        /// ConferenceLayoutAsync applies a layout to all of them.
        /// </summary>
        private string allParticcipantsAddress = "{0}/calls/{1}/participants/*";

        /// <summary>
        /// Maps layout names to readable descriptions; ConferenceLayoutAsync does not check a
        /// requested layout against these keys.
        /// </summary>
        public readonly Dictionary<string, string> layouts = new() {
            {"allEqual", "Equal size layout"},
            {"stacked", "Shows a maximum of 6 PiPs below the main speaker"},
            {"telepresence", "The PiPs are overlaid at the bottom of the main speaker. Maximum of 6 PiPs below the main speaker"},
            {"speakerOnly", "Only the single loudest speaker is visible"},
            {"onePlusN", "Automatically changes the screen layout on SIP endpoints as participants join or leave a meeting"}
        };
        /// <summary>
        /// Created in the constructor with a reference back to this bridge.
        /// </summary>
        private AcanoXmlParser Parser { get; }
        public string Id { get; }
        public string Name { get; }

        public BridgeAcano(string id, string name, string ApiBase, string Username, string Password, ILogger logger, IHttpClientFactory httpClientFactory)
            : base(ApiBase, Username, Password, logger, httpClientFactory)
        {
            CleanApiBase();
            Id = id;
            Name = name;
            Parser = new AcanoXmlParser(this);
        }

        private void CleanApiBase()
        {
            if (string.IsNullOrEmpty(apiBase))
                return;

            // Remove leading and trailing slashes
            apiBase = apiBase.Trim('/');

            // Add API path if not present
            if (!apiBase.Contains("/api"))
                apiBase += "/api/v1";
        }

        /// <summary>
        /// Capability flags that tell callers which operations this bridge offers; of these, only
        /// ConferenceNameRequired and ParticipantOverviewIsSufficient are false.
        /// </summary>
        public bool SupportsLayoutManagement => true;
        public bool SupportsMicManagement => true;
        public bool SupportsSpeakerManagement => true;
        public bool SupportsCameraManagement => true;
        public bool SupportsNodeDiscovery => true;
        public bool ConferenceNameRequired => false;
        public bool ParticipantOverviewIsSufficient => false;
        public bool ParticipantContainsStatistics => true;
        public bool SupportsLockingControl => true;

        private string GetAllCallsAddress(int Offset = 0)
        {
            return String.Format(allCallsAddress, apiBase, allCallsPageSize, Offset);
        }

        private string GetSingleCallAddress(string ConferenceId)
        {
            return String.Format(singleCallAddress, apiBase, ConferenceId);
        }

        private string GetConferenceLegsAddress(string ConferenceId)
        {
            return String.Format(conferenceCallLegsAddress, apiBase, ConferenceId);
        }

        /// <summary>
        /// Fills in the per-call leg list with allParticipantsPageSize as the limit and the given
        /// offset.
        /// </summary>
        private string GetConferenceLegsAddressPaging(string ConferenceId, int Offset)
        {
            return string.Format(conferenceCallLegsAddressPaging, apiBase, ConferenceId, allParticipantsPageSize, Offset);
        }

        private string GetSingleCallsLegAddress(string CallLegId)
        {
            return String.Format(singleCallsLegAddress, apiBase, CallLegId);
        }

        private string GetCallLegsAddress(int Offset)
        {
            return String.Format(callLegsAddress, apiBase, allParticipantsPageSize, Offset);
        }

        private string GetCallBridgesAddress()
        {
            return String.Format(callBridgesAddress, apiBase);
        }

        private string GetCallBridgeDetailsAddress(string callBridgeId)
        {
            return String.Format(callBridgeDetailsAddress, apiBase, callBridgeId);
        }

        private string GetAllParticipantsAddress(string ConferenceId)
        {
            return String.Format(allParticcipantsAddress, apiBase, ConferenceId);
        }

        /// <summary>
        /// Lists the bridge's nodes by reading the node list, requesting each listed id's details
        /// concurrently and returning (name, address) pairs, dropping those whose name is empty or
        /// missing.
        /// </summary>
        public async Task<List<(string, string)>> DiscoverNodes()
        {
            var ret = new List<(string, string)>();
            string result = await ExecuteGETAsync(GetCallBridgesAddress());
            var doc = XDocument.Parse(result);

            // A missing total counts as 0 and yields an empty list; a non-numeric total makes
            // int.Parse throw.
            int count = int.Parse(doc.Root?.Attribute("total")?.Value ?? "0");
            if (count == 0)
                return ret;

            List<Task<(string, string)>> tasks = new List<Task<(string, string)>>();

            foreach (XElement element in doc.Descendants("callBridge"))
            {
                var id = element.Attribute("id")?.Value;
                if (!string.IsNullOrEmpty(id))
                {
                    tasks.Add(GetBridgeNodeDetails(id));
                }
            }
            await Task.WhenAll(tasks);
            // Task.WhenAll has already completed every task, so Result does not block here, and
            // the order follows the element order of the reply.
            return tasks.Select(x => x.Result).Where(x => !string.IsNullOrEmpty(x.Item1)).ToList();
        }

        /// <summary>
        /// Returns this bridge itself as the only dial-out node, keyed by Id, without sending any
        /// request.
        /// </summary>
        public Task<Dictionary<string, string>> GetDialOutNodesAsync()
        {
            Dictionary<string, string> ret = new Dictionary<string, string> { { Id, Name } };
            return Task.FromResult(ret);
        }

        /// <summary>
        /// Either member of the tuple is null if the detail reply lacks a name or an address
        /// element.
        /// </summary>
        private async Task<(string, string)> GetBridgeNodeDetails(string callBridgeId)
        {
            string result = await ExecuteGETAsync(GetCallBridgeDetailsAddress(callBridgeId));
            var doc = XDocument.Parse(result);
            return (doc.Root?.Element("name")?.Value, doc.Root?.Element("address")?.Value);
        }

        /// <summary>
        /// Requests the call resource for the given id and returns its raw XML without parsing it.
        /// </summary>
        public async Task<string> GetSingleCallDetails(string callLegId)
        {
            var callLegDetailsResult = await ExecuteGETAsync(GetSingleCallAddress(callLegId));
            return callLegDetailsResult;
        }

        /// <summary>
        /// Pages through all calls and parses each page's list entries directly, with no per-call
        /// detail requests. For example, a total of 25 gives requests at offsets 0, 10 and 20, and
        /// then offset 30 ends the loop.
        /// </summary>
        public async Task<List<Conference>> GetConferenceOverviewAsync()
        {
            List<Conference> ret = new List<Conference>();
            int pageSize = allCallsPageSize;
            int offset = 0;
            string result = await ExecuteGETAsync(GetAllCallsAddress(offset));
            var doc = XDocument.Parse(result);

            int totalCalls = int.Parse(doc.Root?.Attribute("total")?.Value ?? "0");

            if (totalCalls == 0 || doc.Root == null)
                return ret;

            // The first page is parsed from the XDocument already loaded; later pages go to the
            // string overload of ParseCalls.
            ret.AddRange(Parser.ParseCalls(doc));
            offset += pageSize;

            while (totalCalls > offset)
            {
                result = await ExecuteGETAsync(GetAllCallsAddress(offset));
                ret.AddRange(Parser.ParseCalls(result));
                offset += pageSize;
            }

            return ret;
        }

        /// <summary>
        /// Works like GetConferenceOverviewAsync but replaces each listed call with its full detail
        /// from GetConferenceAsync. The details are fetched concurrently within a page, and each
        /// page finishes before the next one is requested.
        /// </summary>
        public async Task<List<Conference>> GetConferencesAsync()
        {
            List<Conference> ret = new List<Conference>();
            int pageSize = allCallsPageSize;
            int offset = 0;
            string result = await ExecuteGETAsync(GetAllCallsAddress(offset));
            var doc = XDocument.Parse(result);

            int totalCalls = int.Parse(doc.Root?.Attribute("total")?.Value ?? "0");

            if (totalCalls == 0 || doc.Root == null)
                return ret;

            List<Task<Conference?>> tasks = new List<Task<Conference?>>();
            foreach (var element in doc.Root.Elements("call"))
            {
                tasks.Add(GetConferenceAsync(element.Attribute("id")?.Value));
            }
            await Task.WhenAll(tasks);
            // A call that ended between listing and detail fetch comes back null from
            // GetConferenceAsync and is dropped here.
            ret.AddRange(tasks.Select(x => x.Result).Where(x => x != null)!);
            offset += pageSize;

            while (totalCalls > offset)
            {
                // The task list is reused for every page, so it must be emptied before the next
                // page's tasks are added.
                tasks.Clear();
                result = await ExecuteGETAsync(GetAllCallsAddress(offset));
                doc = XDocument.Parse(result);
                foreach (var element in doc.Root.Elements("call"))
                {
                    tasks.Add(GetConferenceAsync(element.Attribute("id")?.Value));
                }
                await Task.WhenAll(tasks);
                ret.AddRange(tasks.Select(x => x.Result).Where(x => x != null)!);
                offset += pageSize;
            }

            return ret;
        }

        /// <summary>
        /// Parses the XML string into an element and delegates to the XElement overload.
        /// </summary>
        public async Task<XElement> GetCallLegWithDetails(string xml)
        {
            XElement xdoc = XElement.Parse(xml);
            var participantWithDetails = await GetCallLegWithDetails(xdoc);
            return participantWithDetails;
        }

        /// <summary>
        /// Only the element's id attribute is used; the returned element is the bridge's full call
        /// leg resource, not the input.
        /// </summary>
        public async Task<XElement> GetCallLegWithDetails(XElement xdoc)
        {
            var id = xdoc.Attribute("id")?.Value;
            var result = await ExecuteGETAsync(GetSingleCallsLegAddress(id));
            return XElement.Parse(result);
        }

        /// <summary>
        /// Pages through every call leg on the bridge and uses the list entries as participant
        /// overviews without detail requests; a total of 0 means exactly one request is made.
        /// </summary>
        public async Task<List<Participant>> GetParticipantOverviewAsync()
        {
            List<Participant> ret = new List<Participant>();
            int pageSize = allParticipantsPageSize;
            int offset = 0;
            string result = await ExecuteGETAsync(GetCallLegsAddress(offset));
            var doc = XDocument.Parse(result);

            int totalParticipants = int.Parse(doc.Root?.Attribute("total")?.Value ?? "0");

            if (totalParticipants > 0)
            {
                ret.AddRange(Parser.ParseCallLegs(doc));
                offset += pageSize;

                while (totalParticipants > offset)
                {
                    result = await ExecuteGETAsync(GetCallLegsAddress(offset));
                    ret.AddRange(Parser.ParseCallLegs(result));
                    offset += pageSize;
                }
            }

            return ret;
        }

        /// <summary>
        /// Fetches one call leg resource and parses it; a failing status surfaces as
        /// NonSuccessStatusCodeException, not as null.
        /// </summary>
        public async Task<Participant?> GetParticipantDetailsAsync(string participantId)
        {
            var callLegDetailsResult = await ExecuteGETAsync(GetSingleCallsLegAddress(participantId));
            var p = Parser.ParseCallLeg(callLegDetailsResult);
            return p;
        }

        /// <summary>
        /// Fetches one call, parses it and tags it with this bridge's Id so callers can tell which
        /// bridge owns it.
        /// </summary>
        public async Task<Conference> GetConferenceAsync(string conferenceId)
        {
            try
            {
                var result = await ExecuteGETAsync(GetSingleCallAddress(conferenceId));
                var c = Parser.ParseCall(result);
                c.AddBridgeId(Id);
                return c;
            }
            catch (NonSuccessStatusCodeException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// Pages through one call's legs, and for each page loads every leg's details through
        /// GetParticipantsAsync before requesting the next page.
        /// </summary>
        public async Task<List<Participant>> GetConferenceParticipantsAsync(string ConferenceId, string ConferenceName)
        {
            List<Participant> ret = new List<Participant>();
            int pageSize = allParticipantsPageSize;
            int offset = 0;
            var result = await ExecuteGETAsync(GetConferenceLegsAddressPaging(ConferenceId, offset));
            var doc = XDocument.Parse(result);

            int totalParticipants = int.Parse(doc.Root?.Attribute("total")?.Value ?? "0");

            if (totalParticipants > 0)
            {
                ret.AddRange(await GetParticipantsAsync(doc));
                offset += pageSize;

                while (totalParticipants > offset)
                {
                    result = await ExecuteGETAsync(GetConferenceLegsAddressPaging(ConferenceId, offset));
                    ret.AddRange(await GetParticipantsAsync(XDocument.Parse(result)));
                    offset += pageSize;
                }
            }

            return ret;
        }

        /// <summary>
        /// Gathers callLeg elements anywhere in the document, fetches their details concurrently
        /// and keeps the non-null results in document order; legs without an id are skipped.
        /// </summary>
        private async Task<List<Participant>> GetParticipantsAsync(XDocument xmlDoc)
        {
            List<Participant> ret = new List<Participant>();
            List<Task<Participant?>> tasks = new List<Task<Participant?>>();
            foreach (var element in xmlDoc.Descendants("callLeg"))
            {
                var id = element.Attribute("id")?.Value;
                if (id != null)
                {
                    tasks.Add(GetParticipantDetailsAsync(id));
                }
            }
            await Task.WhenAll(tasks);
            foreach (var task in tasks)
            {
                if (task.Result != null)
                {
                    ret.Add(task.Result);
                }
            }
            return ret;
        }

        /// <summary>
        /// Starts a call on the given space with activeWhenEmpty=false in the body.
        /// </summary>
        public async Task<string> ConferenceStartAsync(string VMRId, string VMRName)
        {
            var result = await ExecutePOSTAsync(GetAllCallsAddress(0), "coSpace=" + VMRId + "&activeWhenEmpty=false");
            // The new call's id comes from the Location response header with the path prefix
            // removed; for example, "/api/v1/calls/abc" gives "abc".
            var confId = result.Headers.Location.ToString().Replace("/api/v1/calls/", "");
            return confId;
        }

        public Task ConferenceCloseAsync(string ConferenceId, string ConferenceName)
        {
            return ExecuteDELETEAsync(GetSingleCallAddress(ConferenceId));
        }

        /// <summary>
        /// Dials Uri into the call's leg list, adding a bandwidth only when it can be read as an
        /// integer.
        /// </summary>
        public Task ParticipantInviteAsync(string ConferenceId, string ConferenceName, string Uri, string Bandwidth, string Node, string Protocol, string ConfCallDestination, BasicmeetingtypeEnum MeetingType)
        {
            if (!string.IsNullOrEmpty(Bandwidth))
            {
                // Converts a kilobit label to bits per second, so "512 Kbps" becomes "512000"; a
                // plain number such as "768000" passes through unchanged.
                if (Bandwidth.EndsWith(" Kbps"))
                {
                    Bandwidth = Bandwidth.Replace(" Kbps", "000");
                }
                int value;
                if (int.TryParse(Bandwidth, out value))
                {
                    return ExecutePOSTAsync(GetConferenceLegsAddress(ConferenceId), "remoteParty=" + Uri + "&bandwidth=" + value);
                }
            }
            // Reached when Bandwidth is empty or still not numeric after conversion, so the invite
            // is sent without a bandwidth.
            return ExecutePOSTAsync(GetConferenceLegsAddress(ConferenceId), "remoteParty=" + Uri);
        }

        public Task ParticipantDisconnectAsync(string ParticipantId)
        {
            return ExecuteDELETEAsync(GetSingleCallsLegAddress(ParticipantId));
        }

        /// <summary>
        /// Active is the inverse of the mute flag: Active true sends rxAudioMute=false, which
        /// unmutes the audio the bridge receives from this leg.
        /// </summary>
        public Task ParticipantMicAsync(string ParticipantId, bool Active)
        {
            if (Active)
            {
                return ExecutePUTAsync(GetSingleCallsLegAddress(ParticipantId), "rxAudioMute=false");
            }
            else
            {
                return ExecutePUTAsync(GetSingleCallsLegAddress(ParticipantId), "rxAudioMute=true");
            }
        }

        /// <summary>
        /// Same pattern with txAudioMute, the audio the bridge sends to the leg.
        /// </summary>
        public Task ParticipantSpeakerAsync(string ParticipantId, bool Active)
        {
            if (Active)
            {
                return ExecutePUTAsync(GetSingleCallsLegAddress(ParticipantId), "txAudioMute=false");
            }
            else
            {
                return ExecutePUTAsync(GetSingleCallsLegAddress(ParticipantId), "txAudioMute=true");
            }
        }

        /// <summary>
        /// Same pattern with rxVideoMute, the video the bridge receives from the leg.
        /// </summary>
        public Task ParticipantVideoAsync(string ParticipantId, bool Active)
        {
            if (Active)
            {
                return ExecutePUTAsync(GetSingleCallsLegAddress(ParticipantId), "rxVideoMute=false");
            }
            else
            {
                return ExecutePUTAsync(GetSingleCallsLegAddress(ParticipantId), "rxVideoMute=true");
            }
        }

        /// <summary>
        /// Applies the layout to every participant of the call through the wildcard participants
        /// address.
        /// </summary>
        public Task ConferenceLayoutAsync(ConferenceLayoutParams confLayoutParams)
        {
            return ExecutePUTAsync(GetAllParticipantsAddress(confLayoutParams.ConferenceId), "layout=" + confLayoutParams.Layout);
        }

        /// <summary>
        /// Sends a PUT to the call resource with locked=true or locked=false.
        /// </summary>
        public Task SetConferenceLockAsync(string conferenceId, bool locked)
        {
            var body = locked ? "locked=true" : "locked=false";
            return ExecutePUTAsync(GetSingleCallAddress(conferenceId), body);
        }
    }
}
