using System.Collections.Generic;

// Request and reply bodies of the Pexip Infinity management API (/api/admin/...) and client API
// (/api/client/v2/...) that PexipIntegrationManager sends and reads. Property names are the JSON
// field names of those APIs.
namespace DorviLia.SMS.Library.Models
{
    /// <summary>
    /// Body of command/v1/participant/dial: dial destination into the conference with alias
    /// conference_alias, from source on system_location.
    /// </summary>
    public class DialVideo
    {
        public string conference_alias { get; set; }
        public string destination { get; set; }
        public string source { get; set; }
        public string source_display_name { get; set; }
        public bool streaming { get; set; }
        public string protocol { get; set; }
        public string role { get; set; }
        public string system_location { get; set; }
        public string routing { get; set; } = "manual";

        public DialVideo(string conferenceAlias, string destination, string source, string sourceDisplayName, bool streaming, string protocol, string role, string systemLocation)
        {
            conference_alias = conferenceAlias;
            this.destination = destination;
            this.source = source;
            source_display_name = sourceDisplayName;
            this.streaming = streaming;
            this.protocol = protocol;
            this.role = role;
            system_location = systemLocation;
        }
    }

    /// <summary>
    /// A dial that also carries the conference PIN.
    /// </summary>
    public class DialVideoTransfer : DialVideo
    {
        public string pin { get; set; }

        public DialVideoTransfer(string conferenceAlias, string destination, string source, string sourceDisplayName, bool streaming, string protocol, string role, string systemLocation, string pin)
            : base(conferenceAlias, destination, source, sourceDisplayName, streaming, protocol, role, systemLocation)
        {
            this.pin = pin;
        }
    }

    /// <summary>
    /// Reply of command/v1/participant/dial.
    /// </summary>
    public class DialParticipantInfo
    {
        public string status { get; set; }
        public DialParticipantData data { get; set; }
    }

    public class DialParticipantData
    {
        public string participant_id { get; set; }
        public List<string> participant_ids { get; set; }
    }

    /// <summary>
    /// One participant from status/v1/participant/{id} or, once disconnected, history/v1/participant/{id}.
    /// connect_time is null while the call is still connecting.
    /// </summary>
    public class ParticipantInfo
    {
        public string connect_time { get; set; }
        public string disconnect_reason { get; set; }
    }

    /// <summary>
    /// Reply of status/v1/participant/?conference=...
    /// </summary>
    public class ConferenceParticipantsList
    {
        public List<ConferenceParticipant> objects { get; set; } = new List<ConferenceParticipant>();
    }

    public class ConferenceParticipant
    {
        public string id { get; set; }
        public string display_name { get; set; }
        public string participant_alias { get; set; }
    }

    /// <summary>
    /// Body of command/v1/participant/disconnect.
    /// </summary>
    public class ConferenceDisconnect
    {
        public string participant_id { get; set; }

        public ConferenceDisconnect(string participantId)
        {
            participant_id = participantId;
        }
    }

    /// <summary>
    /// Reply of status/v1/worker_vm/.
    /// </summary>
    public class WorkerVMInfo
    {
        public List<WorkerVM> objects { get; set; } = new List<WorkerVM>();
    }

    public class WorkerVM
    {
        public string version { get; set; }
    }

    /// <summary>
    /// Body of the client API request_token: the name the meeting manager joins under.
    /// </summary>
    public class ConferenceAuthentication
    {
        public string display_name { get; set; }

        public ConferenceAuthentication(string displayName)
        {
            display_name = displayName;
        }
    }

    /// <summary>
    /// Reply of the client API request_token.
    /// </summary>
    public class Request_token
    {
        public string status { get; set; }
        public Request_token_result result { get; set; }
    }

    public class Request_token_result
    {
        public string token { get; set; }
    }

    /// <summary>
    /// Body of the client API message: a chat message of type text/plain.
    /// </summary>
    public class ConferenceMessage<T>
    {
        public string type { get; set; } = "text/plain";
        public T payload { get; set; }

        public ConferenceMessage(T payload)
        {
            this.payload = payload;
        }
    }

    /// <summary>
    /// Body of the client API override_layout.
    /// </summary>
    public class Override_layout
    {
        public List<Layout> layouts { get; set; }
    }

    public class Layout
    {
        public string actors_overlay_text { get; set; }
        public string indicators { get; set; }
        public string plus_n { get; set; }
        public List<string> positional_overlay_text { get; set; }
    }

    /// <summary>
    /// Reply of configuration/v1/conference_alias/?alias=...; conference is the resource path of
    /// the conference the alias belongs to.
    /// </summary>
    public class AliasDefinition
    {
        public List<ConferenceAliasObject> objects { get; set; } = new List<ConferenceAliasObject>();
    }

    public class ConferenceAliasObject
    {
        public string conference { get; set; }
    }

    /// <summary>
    /// A conference from configuration/v1/conference/{id}/: its host and guest PIN.
    /// </summary>
    public class VMRResponseDefinition
    {
        public string pin { get; set; }
        public string guest_pin { get; set; }
    }
}
