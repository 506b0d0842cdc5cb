using System.Collections.Generic;

namespace DorviLia.ConferenceControl.Models.DTO.Pexip
{
    /// <summary>
    /// The paging part of a Pexip management API list; next is the path of the next page, or null.
    /// </summary>
    public class Meta
    {
        public string next { get; set; }
    }

    /// <summary>
    /// admin/status/v1/conference: the conferences running on the bridge.
    /// </summary>
    public class ConferenceListContainer
    {
        public Meta meta { get; set; }
        public List<Object> objects { get; set; } = new List<Object>();

        public class Object
        {
            public string id { get; set; }
            public string name { get; set; }
            public string start_time { get; set; }
            public string service_type { get; set; }
            public bool is_locked { get; set; }
        }
    }

    /// <summary>
    /// admin/status/v1/participant: the participants of the bridge or of one conference.
    /// </summary>
    public class ParticipantListContainer
    {
        public Meta meta { get; set; }
        public List<Object> objects { get; set; } = new List<Object>();

        public class Object
        {
            public string id { get; set; }
            public string conference { get; set; }
            public string display_name { get; set; }
            public string participant_alias { get; set; }
            public string system_location { get; set; }
            public string media_node { get; set; }
            public string destination_alias { get; set; }
            public string source_alias { get; set; }
            public string call_direction { get; set; }
            public int license_count { get; set; }
            public string connect_time { get; set; }
            public bool is_muted { get; set; }
            public bool is_presenting { get; set; }
        }
    }

    /// <summary>
    /// admin/status/v1/system_location: the locations (nodes) and their call capacities.
    /// </summary>
    public class LocationListContainer
    {
        public Meta meta { get; set; }
        public List<Object> objects { get; set; } = new List<Object>();

        public class Object
        {
            public string name { get; set; }
            public int? max_audio_calls { get; set; }
            public int? max_full_hd_calls { get; set; }
            public int? max_hd_calls { get; set; }
            public int? max_sd_calls { get; set; }
        }
    }

    /// <summary>
    /// admin/configuration/v1/conference: the VMRs and their aliases.
    /// </summary>
    public class VMRListContainer
    {
        public Meta meta { get; set; }
        public List<Object> objects { get; set; } = new List<Object>();

        public class Object
        {
            public string name { get; set; }
            public List<Alias> aliases { get; set; } = new List<Alias>();
        }

        public class Alias
        {
            public string alias { get; set; }
        }
    }

    /// <summary>
    /// admin/status/v1/participant/{id}/media_stream: one entry per audio or video stream.
    /// </summary>
    public class ParticipantStatisticsContainer
    {
        public Meta meta { get; set; }
        public List<Object> objects { get; set; } = new List<Object>();

        public class Object
        {
            public string type { get; set; }
            public double tx_packet_loss { get; set; }
            public double tx_jitter { get; set; }
            public int tx_bitrate { get; set; }
            public double rx_packet_loss { get; set; }
            public double rx_jitter { get; set; }
            public int rx_bitrate { get; set; }
        }
    }
}
