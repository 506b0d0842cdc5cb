/*
 * Record with the same routing fields as RawData (step, nextstep, source, providedid,
 * eventsubtype) plus processing flags, holding processeddata in place of rawdata.
 */
using System;

namespace DorviLia.lorravo.Models
{
    public class DataInProcessing
    {
        /// <summary>
        /// Has only CDR and Live, which equal the first two members of RawData.EventKind by numeric
        /// value.
        /// </summary>
        public enum EventKind
        {
            CDR,
            Live
        }

        /// <summary>
        /// Members share their positions, and so their numeric values, with the first seven of
        /// RawData.ProviderKind; inserting members anywhere but the end would break that match.
        /// </summary>
        public enum ProviderKind
        {
            Pexip,
            Videxio,
            CiscoCMS,
            Webex,
            Zoom,
            Teams,
            BlueJeans
        }

        public long rawid { get; set; }
        public string processeddata { get; set; }
        public EventKind eventkind { get; set; }
        public string step { get; set; }
        public string nextstep { get; set; }
        public ProviderKind providerkind { get; set; }
        public string source { get; set; }
        public DateTime added { get; }
        public bool processingcomplete { get; set; }
        public string providedid { get; set; }
        public string eventsubtype { get; set; }
        public string additionaldata { get; set; }
        public bool movedtoready { get; set; }

    }


}
