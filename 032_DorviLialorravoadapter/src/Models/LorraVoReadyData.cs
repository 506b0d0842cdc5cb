/*
 * One row of the ready table together with its deserialized payload. Fetch maps rows onto the
 * lowercase properties and then calls DeserializeReadyData. That method picks a concrete IData
 * type from the provider kind, the event kind and, for live events, the subtype, and parses the
 * readydata JSON into it. The two nested enums supply the names that both this matching and the
 * SQL filters in DataFetching compare as text.
 */
namespace DorviLia.lorravoadapter.Models;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using DorviLia.Config.Library.Models.EndpointEvents;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.Models.CDR;

public class LorraVoReadyData
{
    public long id { get; set; }
    public long rawid { get; set; }
    public string readydata { get; set; }
    public string eventkind { get; set; }
    public string providerkind { get; set; }
    public string source { get; set; }
    public string providedid { get; set; }
    public string eventsubtype { get; set; }
    public string additionaldata { get; set; }
    /// <summary>
    /// Null until DeserializeReadyData runs; it stays null for unmatched kinds or failed parsing.
    /// </summary>
    public IData readydataDeserialized { get; set; }


    public void DeserializeReadyData(ILogger logger)
    {
        this.readydataDeserialized = this.DeserializeReadyata(this.providerkind, this.eventkind, this.eventsubtype, this.readydata, logger);
    }

    /// <summary>
    /// Checks run in order and the first matching pair wins. Kind names are compared
    /// case-sensitively to enum member names, while the subtype is lower-cased first. Anything
    /// unmatched returns null, and a parse error or a null subtype on a live event is logged and
    /// also returns null.
    /// </summary>
    IData DeserializeReadyata(string providerKind, string eventKind, string eventSubType, string readyDataToDes, ILogger logger)
    {
        try
        {
            // -- Cisco endpoint CDR
            if (ProviderKind.CiscoEndpoint.ToString().Equals(providerKind) && EventKind.EndpointCDR.ToString().Equals(eventKind))
            {
                return JsonConvert.DeserializeObject<CiscoEndpointCDR>(readyDataToDes);
            }

            // -- Cisco endpoint live event
            if (ProviderKind.CiscoEndpoint.ToString().Equals(providerKind) && EventKind.Live.ToString().Equals(eventKind))
            {
                // Other subtypes fall through the later checks, none of which match this pair, and
                // end as null.
                if (eventSubType.ToLower() == "callconnected")
                {
                    return JsonConvert.DeserializeObject<EndpointCallConnected>(readyDataToDes);
                }
                if (eventSubType.ToLower() == "microphonemute")
                {
                    return JsonConvert.DeserializeObject<EndpointMicrophonesMuted>(readyDataToDes);
                }
            }

            // -- Pexip CDR
            if (ProviderKind.Pexip.ToString().Equals(providerKind) && EventKind.CDR.ToString().Equals(eventKind))
            {
                return JsonConvert.DeserializeObject<PexipCDR>(readyDataToDes);
            }

            if (ProviderKind.Mailbox.ToString().Equals(providerKind))
            {
                // Any event kind from this provider is parsed as a mail message, and the row's
                // subtype becomes its mailbox type.
                var g = JsonConvert.DeserializeObject<GraphMessageExtended>(readyDataToDes);
                g.MailboxType = eventsubtype;
                return g;
            }

            // -- Cisco endpoint sensor data or IOT sensor data
            if ((ProviderKind.CiscoEndpoint.ToString().Equals(providerKind) && EventKind.EndpointSensorData.ToString().Equals(eventKind))
                || (ProviderKind.WebThings.ToString().Equals(providerKind) && EventKind.IoTsensorData.ToString().Equals(eventKind)))
            {
                return JsonConvert.DeserializeObject<SensorDataExtended>(readyDataToDes);
            }

            return null;
        }
        catch (Exception e)
        {
            logger.JalviviaError($"Could not deserialize events 'ready data' {e}");
            return null;
        }
    }

    // ENUMS ----------------

    public enum EventKind
    {
        /// <summary>
        /// Only member names matter in the shown code: ToString feeds both the SQL filters and the
        /// matching, so renaming a member changes which rows are read. The numbers are not used
        /// here.
        /// </summary>
        CDR = 1,
        Live = 2,
        IoTsensorData = 3,
        IPchange = 4,
        EndpointSensorData = 5,
        EndpointCDR = 6,
        MailMessage = 7,
    }

    /// <summary>
    /// Follows the same rule as EventKind: members are matched by name against the providerkind
    /// column.
    /// </summary>
    public enum ProviderKind
    {
        Pexip = 1,
        Videxio = 2,
        CiscoCMS = 3,
        Webex = 4,
        Zoom = 5,
        Teams = 6,
        BlueJeans = 7,
        WebThings = 8,
        CiscoEndpoint = 9,
        DHCPmanager = 10,
        Mailbox = 11
    }
}
