/*
 * Plain public-field types whose lower-case, underscore names mirror the keys of a token response:
 * a status plus a Result, which nests a Version and a list of Stun server entries. Note that
 * allow_1080p and expires are held as strings, not as a bool or a date.
 */
namespace DorviLia.ConferenceControl.Models
{
    public class ConferenceSubscriptionToken
    {
        public string status;
        public Result result;
    }

    public class Stun
    {
        public string url;
    }

    public class Version
    {
        public string pseudo_version;
        public string version_id;
    }

    public class Result
    {
        public string allow_1080p;
        public bool guests_can_present;
        public bool rtmp_enabled;
        public string expires;
        public string conference_name;
        public bool fecc_enabled;
        public string call_type;
        public string participant_uuid;
        public string display_name;
        public bool chat_enabled;
        public bool analytics_enabled;
        public bool rtsp_enabled;
        public string token;
        public Version version;
        public string role;
        public string service_type;
        public List<Stun> stun;
        public bool root_via_registar;
        public string current_service_type;
    }
}
