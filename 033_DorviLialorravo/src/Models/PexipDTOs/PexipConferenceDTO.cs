/*
 * Deserialization targets for a Pexip conference list. The envelope pairs the paging Meta with an
 * array of conferences, and JsonProperty attributes map the snake_case JSON keys onto PascalCase
 * properties.
 */
using Newtonsoft.Json;
using System;

namespace DorviLia.lorravo.Models.PexipDTOs
{

    public class PexipConferenceDTO
    {
        [JsonProperty("meta")]
        public Meta Meta { get; set; }

        [JsonProperty("objects")]
        public PexipConference[] Objects { get; set; }
    }

    public class PexipConference
    {
        [JsonProperty("duration")]
        public long Duration { get; set; }

        /// <summary>
        /// DateTimeOffset keeps the UTC offset given in the JSON with the time.
        /// </summary>
        [JsonProperty("end_time")]
        public DateTimeOffset EndTime { get; set; }

        /// <summary>
        /// The id must parse as a GUID, or deserialization fails.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("instant_message_count")]
        public long InstantMessageCount { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("participant_count")]
        public long ParticipantCount { get; set; }

        [JsonProperty("participants")]
        public string[] Participants { get; set; }

        [JsonProperty("resource_uri")]
        public string ResourceUri { get; set; }

        [JsonProperty("service_type")]
        public string ServiceType { get; set; }

        [JsonProperty("start_time")]
        public DateTimeOffset StartTime { get; set; }

        [JsonProperty("tag")]
        public string Tag { get; set; }
    }
}
