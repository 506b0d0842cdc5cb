/*
 * Row format for data entering the pipeline: payload text, event kind and provider, routing
 * through step and nextstep, a SHA-384 hash and a creation time.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DorviLia.lorravo.Models
{
    public class RawData
    {
        public enum EventKind
        {
            CDR,
            Live,
            IoTsensorData,
            IPchange,
            EndpointSensorData,
            EndpointCDR,
            MailMessage
        }

        public enum ProcessingStatus
        {
            notprocessed,
            error,
            processed
        }

        public enum ProviderKind
        {
            Pexip,
            Videxio,
            CiscoCMS,
            Webex,
            Zoom,
            Teams,
            BlueJeans,
            WebThings,
            CiscoEndpoint,
            DHCPmanager,
            Mailbox
        }

        public long rawid { get; set; }
        public string? rawdata { get; set; }
        public EventKind eventkind { get; set; }
        public string? step { get; set; }
        public string? nextstep { get; set; }
        public ProviderKind providerkind { get; set; }
        public string? source { get; set; }

        /// <summary>
        /// Recomputed on every read as SHA-384 over the UTF-8 bytes of rawdata followed by the
        /// provider enum's name, rendered as 96 uppercase hex characters. A null rawdata counts as
        /// empty, and the same payload from two providers gives two hashes.
        /// </summary>
        public string hash
        {
            get
            {
                using (var sha384 = SHA384.Create())
                {
                    return BitConverter.ToString(sha384.ComputeHash(Encoding.UTF8.GetBytes(rawdata + providerkind))).Replace("-", "");
                }
            }
        }

        public DateTime added { get;  }
        public bool datasetcomplete { get; set; }
        public ProcessingStatus processingstate { get; set; }
        public string? providedid { get; set; }
        public string? eventsubtype { get; set; }
        public string? additionaldata { get; set; }
        public string? scheduledmeetingid { get; set; }

        /// <summary>
        /// Stamps added with the UTC construction time; the property has no setter, so this is its
        /// only assignment in this class.
        /// </summary>
        public RawData()
        {
            added = DateTime.UtcNow;
        }
    }


}
