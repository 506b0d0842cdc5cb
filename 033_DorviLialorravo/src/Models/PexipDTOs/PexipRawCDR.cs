/*
 * Deserialization targets for a Pexip CDR list. PexipRawCDR pairs the paging Meta with per-call
 * records, and each record carries a list of media streams with their statistics. Property names
 * are written in the JSON's snake_case, so the mapping needs no attributes.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.lorravo.Models.PexipDTOs
{

    #region Raw Object
    /// <summary>
    /// Per-stream statistics with receive (rx_) and transmit (tx_) figures side by side. Start and
    /// end times are nullable, so a JSON null time deserializes instead of throwing.
    /// </summary>
    public class MediaStream
    {
        public DateTime? end_time { get; set; }
        public int id { get; set; }
        public string node { get; set; }
        public string participant { get; set; }
        public int rx_bitrate { get; set; }
        public string rx_codec { get; set; }
        public double rx_fps { get; set; }
        public double rx_packet_loss { get; set; }
        public int rx_packets_lost { get; set; }
        public int rx_packets_received { get; set; }
        public string rx_resolution { get; set; }
        public DateTime? start_time { get; set; }
        public string stream_id { get; set; }
        public string stream_type { get; set; }
        public int tx_bitrate { get; set; }
        public string tx_codec { get; set; }
        public double tx_fps { get; set; }
        public double tx_packet_loss { get; set; }
        public int tx_packets_lost { get; set; }
        public int tx_packets_sent { get; set; }
        public string tx_resolution { get; set; }
    }

   

    /// <summary>
    /// Inside this namespace the name Object refers to this class, not System.Object, and that is
    /// what List&lt;Object&gt; in PexipRawCDR uses. Code elsewhere that imports both System and
    /// this namespace gets an ambiguous Object and must qualify it.
    /// </summary>
    public class Object
    {
        public string av_id { get; set; }
        public int bandwidth { get; set; }
        public string call_direction { get; set; }
        public string call_quality { get; set; }
        public string call_uuid { get; set; }
        public string conference { get; set; }
        public string conference_name { get; set; }
        public string conversation_id { get; set; }
        public string disconnect_reason { get; set; }
        public string display_name { get; set; }
        public int duration { get; set; }
        public string encryption { get; set; }
        /// <summary>
        /// Nullable like the stream times, so a null end or start time is accepted.
        /// </summary>
        public DateTime? end_time { get; set; }
        public bool has_media { get; set; }
        public string id { get; set; }
        public bool is_streaming { get; set; }
        public int license_count { get; set; }
        public string license_type { get; set; }
        public string local_alias { get; set; }
        public string media_node { get; set; }
        /// <summary>
        /// Each record holds its own streams; a stream's participant field is a plain string and is
        /// not resolved to a record here.
        /// </summary>
        public List<MediaStream> media_streams { get; set; }
        public string parent_id { get; set; }
        public string presentation_id { get; set; }
        public string protocol { get; set; }
        public string proxy_node { get; set; }
        public string remote_address { get; set; }
        public string remote_alias { get; set; }
        public int remote_port { get; set; }
        public string resource_uri { get; set; }
        public string role { get; set; }
        public int rx_bandwidth { get; set; }
        public string service_tag { get; set; }
        public string service_type { get; set; }
        public string signalling_node { get; set; }
        public DateTime? start_time { get; set; }
        public string system_location { get; set; }
        public int tx_bandwidth { get; set; }
        public string vendor { get; set; }
    }
    #endregion

    public class PexipRawCDR
    {
        public Meta meta { get; set; }
        public List<Object> objects { get; set; }
    }
}
