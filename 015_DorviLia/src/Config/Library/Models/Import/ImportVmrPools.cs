/*
 * Holds one virtual room pool for import: its numeric range, prefix, domain, PIN and label flags,
 * pool metadata, conditions and the rooms themselves.
 */
using System.Collections.Generic;

namespace DorviLia.Config.Library.Models.Import
{
    public class ImportVmrPools
    {
        public int RangeStart { get; set; }
        public int RangeEnd { get; set; }
        public string Prefix { get; set; }
        public string Domain { get; set; }
        public bool GenerateHostPins { get; set; }
        public bool GenerateGuestPins { get; set; }
        public bool ParticipantLabels { get; set; }
        public string Id { get; set; }
    
        public string Name { get; set; }
        public string Description { get; set; }
        public int Priority { get; set; }
        public bool IsDefault { get; set; }
        public string MCUId { get; set; }
        /// <summary>
        /// Conditions are untyped objects, so their shape is not fixed by this model.
        /// </summary>
        public List<object> Conditions { get; set; }

        public List<VMR> VMRs { get; set; }
        /// <summary>
        /// Holds one room in the pool: its URI, numeric URI, host PIN and guest PIN, all as
        /// strings.
        /// </summary>
        public class VMR
        {
            public string Uri { get; set; }
            public string NumericUri { get; set; }
            public string HostPin { get; set; }
            public string GuestPin { get; set; }
        }
    }
}
