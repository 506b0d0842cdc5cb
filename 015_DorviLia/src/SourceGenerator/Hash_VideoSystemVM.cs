using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using System;
using System.Collections.Generic;

namespace DorviLia.SourceGenerator
{
    /// <summary>
    /// Snapshot of one video system's settings. A disabled system keeps every field at its default,
    /// so all disabled systems give equal snapshots whatever their other settings.
    /// </summary>
    public readonly struct Hash_VideoSystemVM
    {
        public readonly Hash_VideoSystemIp DhcpIp; //The current IP of the device provided by DHCP. Only applicable when DHCP tracking is enabled.
        public readonly string RoomName; //Description of the room
        public readonly string RoomAddress; //Address of the room, starting with Area>Building>... Etc.
        public readonly string VmrPoolId;
        public readonly DualScreenOptions DualScreenSetting; //Used to configure additional options for Dual Screen.
        public readonly string UniqueId;
        /// <summary>
        /// Nullable, so a missing source value stays null rather than becoming zero.
        /// </summary>
        public readonly int? TMSId;
        public readonly string Username;
        /// <summary>
        /// Kept as given, so changing only the password still makes snapshots differ.
        /// </summary>
        public readonly string Password;
        public readonly string IPAddress;
        public readonly bool Enabled; //Enabled or disabled
        public readonly string Type;
        public readonly EndpointTypes EndpointType; //Type of endpoint, not enabled in admin portal
        public readonly string Protocol; //Protocol that the device is configured to use H.323 or SIP for registration
        public readonly string SoftwareVersion;
        public readonly string SerialNumber;
        public readonly string DialOption;
        public readonly VideoSystemConnectivityType? ConnectivityType;
        public readonly string URI;  //DO NOT USE
        public readonly string RoomID;
        public readonly bool? Connected;  //Whether the system is cloud connected 
        public readonly string PreferredDialOutLocation;  //set the dial-out floor and room for the rooms video system when that meeting manager display is used
        public readonly List<string> Aliases; //other URIs for this endpoint
        public readonly bool DhcpTracking; //DHCP tracking enabled or disabled
        public readonly bool PeopleCountTracking; //People count tracking enabled or disabled
        public readonly bool PreferSpark;

        /// <summary>
        /// Capability object for video systems. Used to determine if the video system supports certain features. Null when it is not and/or has not been detected.
        /// </summary>
        public readonly Hash_VideoSystemCapabilityViewModel Capability;

        //Integration Settings
        public readonly string WebexDeviceId;
        public readonly string WebexWorkspaceId;
        public readonly string WebexPersonId;
        public readonly string WebexDeviceName;

        //Connectivity Preferences : AlwaysIP > IPWithCloudFallback > CloudIP 
        public readonly List<ConnectivityType> ConnectivityPreferences;

        //Macros Settings
        public readonly Hash_VideosystemMacros VideosystemMacros;

        //Polycom Settings
        public readonly Hash_PolyOptions PolyOptions;

        public readonly string TemplateId;

        //Certificates
        public readonly string CertificateId;

        //Macros Meetings APIs
        public readonly string MacroMeetingsAPIPassword;

        //Lobby enabled
        public readonly bool LobbyEnabled;

        public Hash_VideoSystemVM (DorviLia.Appliance.Core.Library.Config.Models.VideoSystem.VideoSystemVM obj)
        {
            // Every field gets its default first, so both early returns leave a complete,
            // all-default snapshot.
            DhcpIp = default;
            RoomName = default; 
            RoomAddress = default; 
            VmrPoolId = default; 
            DualScreenSetting = default; 
            UniqueId = default; 
            TMSId = default; 
            Username = default; 
            Password = default; 
            IPAddress = default; 
            Enabled = default; 
            Type = default; 
            EndpointType = default; 
            Protocol = default; 
            SoftwareVersion = default; 
            SerialNumber = default; 
            DialOption = default; 
            ConnectivityType = default ; 
            URI = default; 
            RoomID = default; 
            Connected = default; 
            PreferredDialOutLocation = default; 
            Aliases = default; 
            DhcpTracking = default; 
            PeopleCountTracking = default; 
            PreferSpark = default; 
            Capability = default; 
            WebexDeviceId = default; 
            WebexWorkspaceId = default; 
            WebexPersonId = default; 
            WebexDeviceName = default; 
            ConnectivityPreferences = default; 
            VideosystemMacros = default; 
            PolyOptions = default; 
            TemplateId = default; 
            CertificateId = default; 
            MacroMeetingsAPIPassword = default; 
            LobbyEnabled = default;

            // A null source and a disabled one give the same snapshot.
            if (obj == null)
                return;
            
                // Returning here keeps Enabled false. Edits made while the system is disabled
                // therefore never change the snapshot, but re-enabling it does.
                if (!obj.Enabled)
                    return;
                
                    // A null DhcpIp gives an all-default nested snapshot with null strings.
                    DhcpIp = new Hash_VideoSystemIp(obj.DhcpIp);
                    // An enabled source's null strings become empty, unlike the null defaults left
                    // by the early returns.
                    RoomName = obj.RoomName ?? string.Empty;
                    RoomAddress = obj.RoomAddress ?? string.Empty;
                    VmrPoolId = obj.VmrPoolId ?? string.Empty;
                    DualScreenSetting = obj.DualScreenSetting;
                    UniqueId = obj.UniqueId ?? string.Empty;
                    TMSId = obj.TMSId;
                    Username = obj.Username ?? string.Empty;
                    Password = obj.Password ?? string.Empty;
                    IPAddress = obj.IPAddress ?? string.Empty;
                    // Always true here, since disabled systems returned above.
                    Enabled = obj.Enabled;
                    Type = obj.Type ?? string.Empty;
                    EndpointType = obj.EndpointType;
                    Protocol = obj.Protocol ?? string.Empty;
                    SoftwareVersion = obj.SoftwareVersion ?? string.Empty;
                    SerialNumber = obj.SerialNumber ?? string.Empty;
                    DialOption = obj.DialOption ?? string.Empty;
                    ConnectivityType = obj.ConnectivityType;
                    URI = obj.URI ?? string.Empty;
                    RoomID = obj.RoomID ?? string.Empty;
                    // Null is kept, so an unknown cloud state differs from false.
                    Connected = obj.Connected;
                    PreferredDialOutLocation = obj.PreferredDialOutLocation ?? string.Empty;
                    // Holds the source list itself, not a copy, so later edits to that list show
                    // through this snapshot.
                    Aliases = obj.Aliases;
                    DhcpTracking = obj.DhcpTracking;
                    PeopleCountTracking = obj.PeopleCountTracking;
                    PreferSpark = obj.PreferSpark;
                    // A null Capability gives both values null, the same as not applicable.
                    Capability = new Hash_VideoSystemCapabilityViewModel(obj.Capability);
                    WebexDeviceId = obj.WebexDeviceId ?? string.Empty;
                    WebexWorkspaceId = obj.WebexWorkspaceId ?? string.Empty;
                    WebexPersonId = obj.WebexPersonId ?? string.Empty;
                    WebexDeviceName = obj.WebexDeviceName ?? string.Empty;
                    ConnectivityPreferences = obj.ConnectivityPreferences;
                VideosystemMacros = new Hash_VideosystemMacros(obj.VideosystemMacros);
                
                PolyOptions = new Hash_PolyOptions(obj.PolyOptions);
                    TemplateId = obj.TemplateId ?? string.Empty;
                    CertificateId = obj.CertificateId ?? string.Empty;
                    MacroMeetingsAPIPassword = obj.MacroMeetingsAPIPassword ?? string.Empty;
                    LobbyEnabled = obj.LobbyEnabled;
        }
    }
}
