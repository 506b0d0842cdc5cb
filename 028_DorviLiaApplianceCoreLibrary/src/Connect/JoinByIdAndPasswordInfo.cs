using System.Text.Json.Serialization;

namespace DorviLia.Appliance.Core.Library.Connect
{
    public record JoinByIdAndPasswordInfo
    {
        /// <summary>
        /// The single-letter JSON names are the serialized keys; renaming them breaks reading and
        /// writing of data that uses these keys.
        /// </summary>
        [JsonPropertyName("M")]
        public string MeetingType { get; set; }

        [JsonPropertyName("I")]
        public string MeetingId { get; set; }

        [JsonPropertyName("P")]
        public string MeetingPassword { get; set; }
    }
}
