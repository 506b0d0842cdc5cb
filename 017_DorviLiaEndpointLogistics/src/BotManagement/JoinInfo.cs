/*
 * Parses a Teams join URL into the Graph ChatInfo and OrganizerMeetingInfo objects used to join
 * the meeting. It URL-decodes the URL, matches it against one regex, and reads the thread id,
 * message id, organizer object id and tenant id from the path and the JSON context.
 */
using Microsoft.Graph.Models;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace DorviLia.EndpointLogistics.BotManagement
{
    /// <summary>
    /// Reads the chat and organizer details that a bot needs to join a Teams meeting from the
    /// meeting's join URL, e.g.
    /// https://teams.microsoft.com/l/meetup-join/{thread}/{message}?context={"Tid":"…","Oid":"…"}.
    /// </summary>
    public static class JoinInfo
    {
        /// <summary>
        /// The greedy ".*" makes thread and message the last two path segments before "?context=",
        /// and the context group runs from the first "{" to the last "}".
        /// </summary>
        private static readonly Regex JoinUrlRegex = new Regex("https://teams\\.microsoft\\.com.*/(?<thread>[^/]+)/(?<message>[^/]+)\\?context=(?<context>{.*})");

        public static (ChatInfo, MeetingInfo) ParseJoinURL(string joinURL)
        {
            // Decoding comes first because the context JSON is percent-encoded inside the URL and
            // would not match the braces pattern otherwise. A failed match throws
            // ArgumentException.
            var match = JoinUrlRegex.Match(WebUtility.UrlDecode(joinURL));
            if (!match.Success)
            {
                throw new ArgumentException($"Join URL cannot be parsed: {joinURL}.", nameof(joinURL));
            }

            var context = JObject.Parse(match.Groups["context"].Value);
            var chatInfo = new ChatInfo
            {
                ThreadId = match.Groups["thread"].Value,
                MessageId = match.Groups["message"].Value,
                ReplyChainMessageId = (string?)context["MessageId"],
            };

            var meetingInfo = new OrganizerMeetingInfo
            {
                Organizer = new IdentitySet
                {
                    User = new Identity
                    {
                        Id = (string?)context["Oid"],
                        AdditionalData = new Dictionary<string, object> { ["tenantId"] = (string?)context["Tid"] ?? "" },
                    },
                },
            };

            return (chatInfo, meetingInfo);
        }
    }
}
