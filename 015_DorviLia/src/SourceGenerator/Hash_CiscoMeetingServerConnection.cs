using DorviLia.Appliance.Core.Library.Config;
using System.Collections.Generic;

namespace DorviLia.SourceGenerator
{
    /// <summary>
    /// Snapshot of a meeting server connection, credentials included, so a password change alone
    /// makes snapshots differ.
    /// </summary>
    public readonly struct Hash_CiscoMeetingServerConnection
    {
        //Used to GET/PUT/DELETE
        public readonly string Id; //GUID, used to configure meeting managers and floor rooms
        public readonly string Name; //Name of the configured MCU
        public readonly string Address; //Server address
        public readonly string Username;
        public readonly string Password;
        /// <summary>
        /// Copied as is, so a state change from polling also changes the snapshot. Null is kept
        /// distinct from false.
        /// </summary>
        public readonly bool? Connected; //Determine whether we're current connected. Updated periodically by MCU polling
        public readonly bool Enabled; //Enabled/ Disabled, leave enabled
        public readonly bool AllowMultiple; //Used in conjunction with EquallyDivided settings, allow two or more floors in a single meeting manager to be connected at the same time
        /// <summary>
        /// Holds the source list itself rather than a copy.
        /// </summary>
        public readonly List<DorviLia.Appliance.Core.Library.Config.APIIntegration> ApiIntegration; //Misc URLs for registering BYOD codes and retrieving display name for EWS emulator
        public readonly bool CdrEnableCollecting;
        public readonly string CdrTag; //Not to be confused with Footprint of video systems...Not enabled in the new GUI
        public readonly bool IsDefault; //Make this the default connection for Cisco MCUs
        public readonly string MasterNodeId;

        public Hash_CiscoMeetingServerConnection(DorviLia.Config.Library.Models.V2.CiscoMeetingServerConnection obj)
        {
            Id = default; 
            Name = default; 
            Address = default; 
            Username = default; 
            Password = default; 
            Connected = default; 
            Enabled = default; 
            AllowMultiple = default; 
            ApiIntegration = default; 
            CdrEnableCollecting = default; 
            CdrTag = default; 
            IsDefault = default; 
            MasterNodeId = default;
            // A null source leaves all strings null, Connected null and every flag false.
            if (obj == null)
                return;
            
            Id = obj.Id ?? string.Empty;
            Name = obj.Name ?? string.Empty;
            Address = obj.Address ?? string.Empty;
            Username = obj.Username ?? string.Empty;
            Password = obj.Password ?? string.Empty;
            Connected = obj.Connected;
            Enabled = obj.Enabled;
            AllowMultiple = obj.AllowMultiple;
            // A null source list stays null.
            ApiIntegration = obj.ApiIntegration;
            CdrEnableCollecting = obj.CdrEnableCollecting;
            CdrTag = obj.CdrTag ?? string.Empty;
            IsDefault = obj.IsDefault;
            MasterNodeId = obj.MasterNodeId ?? string.Empty;
        }        
    }
}
