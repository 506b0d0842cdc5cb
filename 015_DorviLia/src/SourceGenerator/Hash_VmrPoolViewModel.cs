using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.SourceGenerator
{
    /// <summary>
    /// Snapshot of a VMR pool with its one-time settings and pre-provisioned VMR list.
    /// </summary>
    public readonly struct Hash_VmrPoolViewModel
    {
        public readonly string Id; //GUID / Not needed in edits, only needed in bookings
        public readonly string Name;
        public readonly VmrPoolType Type;
        public readonly string MCUid; //GUID of the default CiscoMeetingServerConnection for this pool
        public readonly bool Default; //Whether this pool is the default pool
        public readonly string Description;
        /// <summary>
        /// Copied as given. A null source gives priority zero.
        /// </summary>
        public readonly int Priority; //Determines which pool is selected when vmrPoolId is not specified in the booking GET
        public readonly string DefaultDialOutLocation; //For provisioning specific dial-out location for Cisco pools
        public readonly Hash_OneTimeVmrInfo OneTimeVmr; //If VMRs are not already provisioned, we need to do on-the-fly via the API. This is how.
        public readonly List<Hash_PreProvisionedVmr> PreProvisionedVmrs; //List of all known Static VMRs that are provisioned already.

        public Hash_VmrPoolViewModel(DorviLia.Appliance.Core.Library.Config.Models.VmrPoolViewModel obj)
        {
            Id = default; 
            Name = default; 
            Type = default; 
            MCUid = default; 
            Default = default; 
            Description = default; 
            Priority = default; 
            DefaultDialOutLocation = default; 
            OneTimeVmr = default; 
            PreProvisionedVmrs = default;

            // A null source leaves OneTimeVmr at its default without calling its constructor.
            if (obj == null)
                return;
            
                Id = obj.Id ?? string.Empty;
                Name = obj.Name ?? string.Empty;
                Type = obj.Type;
                MCUid = obj.MCUid ?? string.Empty;
                Default = obj.Default;
                Description = obj.Description ?? string.Empty;
                Priority = obj.Priority;
                DefaultDialOutLocation = obj.DefaultDialOutLocation ?? string.Empty;
                OneTimeVmr = new Hash_OneTimeVmrInfo(obj.OneTimeVmr);
                // Builds a new list with one snapshot per source entry, in the same order. A null
                // source list stays null, distinct from an empty list.
                PreProvisionedVmrs = obj.PreProvisionedVmrs?.Select(x=>new Hash_PreProvisionedVmr(x)).ToList();
        }       
    }
}
