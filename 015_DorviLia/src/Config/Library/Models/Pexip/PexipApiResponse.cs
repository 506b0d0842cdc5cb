/*
 * Models responses from a management API: a result carrying only a success flag, a shared paging
 * envelope, and a system location listing with its DNS and NTP server entries. SystemLocationDTO
 * holds the full raw listing, while PexipSystemLocationResponse carries a reduced id-and-name
 * list.
 */
using System.Collections.Generic;

namespace DorviLia.Config.Library.Models.Pexip
{
    /// <summary>
    /// A base result whose Success flag is inherited by the response types below.
    /// </summary>
    public class PexipApiResponse
    {
        public bool Success { get; set; }
    }

    /// <summary>
    /// A paging envelope shared by list responses. Its property names are lower-case with
    /// underscores, so they match JSON fields of the same names without attributes.
    /// </summary>
    public class PexipBaseDTO
    {
        public Meta meta { get; set; }
        public class Meta
        {
            public int limit { get; set; }
            /// <summary>
            /// next and previous are typed object, so they accept either null or any link value
            /// without a fixed type.
            /// </summary>
            public object next { get; set; }
            public int offset { get; set; }
            public object previous { get; set; }
            public int total_count { get; set; }
        }
    }

    public class PexipSystemLocationResponse : PexipApiResponse
    {
        /// <summary>
        /// Starts the location list empty, so callers can add entries without checking for null.
        /// </summary>
        public PexipSystemLocationResponse()
        {
            PexipSystemLocations = new List<PexipSystemLocation>();
        }

        public List<PexipSystemLocation> PexipSystemLocations { get; set; }
    }

    /// <summary>
    /// Keeps only the id and name of a location.
    /// </summary>
    public class PexipSystemLocation
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The raw paged listing: objects holds the locations and meta comes from the base class.
    /// </summary>
    public class SystemLocationDTO : PexipBaseDTO
    {
        public List<SystemLocation> objects { get; set; }
        public class DnsServer
        {
            public string address { get; set; }
            public string description { get; set; }
            public int id { get; set; }
        }

        public class NtpServer
        {
            public string address { get; set; }
            public string description { get; set; }
            public int id { get; set; }
            public string key { get; set; }
            public object key_id { get; set; }
        }

        /// <summary>
        /// Fields typed object accept any JSON value, so their shape is not set here. Most other
        /// fields are strings, and id, media_qos, mtu and signalling_qos are integers.
        /// </summary>
        public class SystemLocation
        {
            public string bdpm_pin_checks_enabled { get; set; }
            public string bdpm_scan_quarantine_enabled { get; set; }
            public List<object> client_stun_servers { get; set; }
            public string description { get; set; }
            public List<DnsServer> dns_servers { get; set; }
            public List<object> event_sinks { get; set; }
            public object h323_gatekeeper { get; set; }
            public int id { get; set; }
            public string local_mssip_domain { get; set; }
            public int media_qos { get; set; }
            public object mssip_proxy { get; set; }
            public int mtu { get; set; }
            public string name { get; set; }
            public List<NtpServer> ntp_servers { get; set; }
            public string overflow_location1 { get; set; }
            public object overflow_location2 { get; set; }
            public string policy_server { get; set; }
            public string resource_uri { get; set; }
            public int signalling_qos { get; set; }
            public object sip_proxy { get; set; }
            public object snmp_network_management_system { get; set; }
            public string stun_server { get; set; }
            public string teams_proxy { get; set; }
            public object transcoding_location { get; set; }
            public object turn_server { get; set; }
        }
    }
}
