/*
 * Extends the video system view model with a pool identifier, DHCP address, room name and room
 * address, each carrying validation attributes, and derives display values from the base
 * properties. Dual-screen mode is not stored directly. It is read from and written to three flags
 * on VideosystemMacros, and the display name follows the same order of precedence. The copy
 * constructor prepares an instance from an existing base model, SetDefaultValues fills in
 * defaults, and GetHashCode combines the configuration fields into one value.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Validation;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

public class VideoSystemVM : VideoSystemViewModel
{
    [StringLength(2048)]
    [StigInputValidationAttribute]
    public string VmrPoolId { get; set; } = string.Empty;

    public VideoSystemVM()
    { }

    /// <summary>
    /// Copies the listed base properties by assignment. The new instance therefore shares the
    /// source's VideosystemMacros object, so changing DualScreenSetting here also changes the
    /// source. The properties added by this class keep their defaults.
    /// </summary>
    public VideoSystemVM(VideoSystemViewModel videoSystem)
    {
        UniqueId = videoSystem.UniqueId;
        TMSId = videoSystem.TMSId;
        Username = videoSystem.Username;
        Password = videoSystem.Password;
        IPAddress = videoSystem.IPAddress;
        Enabled = videoSystem.Enabled;
        Type = videoSystem.Type;
        EndpointType = videoSystem.EndpointType;
        Protocol = videoSystem.Protocol;
        SoftwareVersion = videoSystem.SoftwareVersion;
        SerialNumber = videoSystem.SerialNumber;
        DialOption = videoSystem.DialOption;
        ConnectivityType = videoSystem.ConnectivityType;
        URI = videoSystem.URI;
        RoomID = videoSystem.RoomID;
        Connected = videoSystem.Connected;
        PreferredDialOutLocation = videoSystem.PreferredDialOutLocation;
        Aliases = videoSystem.Aliases;
        DhcpTracking = videoSystem.DhcpTracking;
        PeopleCountTracking = videoSystem.PeopleCountTracking;
        PreferSpark = videoSystem.PreferSpark;
        Capability = videoSystem.Capability;
        ConfigurationWarnings = videoSystem.ConfigurationWarnings;
        WebexDeviceId = videoSystem.WebexDeviceId;
        WebexDeviceName = videoSystem.WebexDeviceName;
        WebexWorkspaceId = videoSystem.WebexWorkspaceId;
        ConnectivityOrder = videoSystem.ConnectivityOrder;
        ConnectivityPreferences = videoSystem.ConnectivityPreferences;
        VideosystemMacros = videoSystem.VideosystemMacros;
        PolyOptions = videoSystem.PolyOptions;
    }

    /// <summary>
    /// ConnectivityType is assigned before the mapper receives this object. Setting
    /// DualScreenSetting to Single creates the macros object if needed and clears its three
    /// dual-screen flags. The connectivity preferences list is replaced, not merged, and TemplateId
    /// becomes "default" only when it is null or empty.
    /// </summary>
    public void SetDefaultValues()
    {
        ConnectivityType = VideoSystemConnectivityType.ClickToJoin;
        DialOption = VideoSystemConnectivityMapper.ToDialOption(this);
        DualScreenSetting = DualScreenOptions.Single;

        //set default CCMs
        ConnectivityPreferences = new List<ConnectivityType>
        {
            Models.VideoSystem.ConnectivityType.CONNECT_TEAMS,
            Models.VideoSystem.ConnectivityType.CONNECT_ZOOM,
            Models.VideoSystem.ConnectivityType.CONNECT_GOOGLE,
            Models.VideoSystem.ConnectivityType.CONNECT_FACETIME
        };

        if (string.IsNullOrEmpty(TemplateId))
        {
            TemplateId = "default";
        }
    }

    [JsonProperty("dhcpIp")]
    [ValidateObject]
    public VideoSystemIp? DhcpIp { get; set; }

    /// <summary>
    /// Both length attributes apply, so validation caps the room name at 50 characters.
    /// </summary>
    [StringLength(2048)]
    [MaxLength(50)]
    [StigInputValidationAttribute]
    public string? RoomName { get; set; }

    [EmailOrEmpty(ErrorMessage = "Invalid calendar address, must contain '@' as part of the address")]
    [MaxLength(256)]
    [StigInputValidationAttribute]
    public string? RoomAddress { get; set; }

    public string TypeNamed => ToVideoSystemTypesName(Type);

    /// <summary>
    /// Flags are checked in a fixed order. For example, when ConnectAlwaysDualScreenFeature and
    /// DualScreens are both true, the result is DualScreenPlus. With no macros object, the result
    /// is Single.
    /// </summary>
    public DualScreenOptions DualScreenSetting
    {
        get
        {
            if (VideosystemMacros != null)
            {
                if (VideosystemMacros.ConnectAlwaysDualScreenFeature)
                {
                    return DualScreenOptions.DualScreenPlus;
                }
                else if (VideosystemMacros.ConnectDualScreenFeature)
                {
                    return DualScreenOptions.DualScreen;
                }
                else if (VideosystemMacros.DualScreens)
                {
                    return DualScreenOptions.ScreenMirroring;
                }
            }

            return DualScreenOptions.Single;
        }
        // Clears all three flags first, so at most one is set afterwards. Only DualScreenPlus and
        // DualScreen set a flag; any other value leaves all three false.
        set
        {
            VideosystemMacros ??= new VideosystemMacros();

            VideosystemMacros.ConnectAlwaysDualScreenFeature = false;
            VideosystemMacros.ConnectDualScreenFeature = false;
            VideosystemMacros.DualScreens = false;

            if (value == DualScreenOptions.DualScreenPlus)
            {
                VideosystemMacros.ConnectAlwaysDualScreenFeature = true;
            }
            else if (value == DualScreenOptions.DualScreen)
            {
                VideosystemMacros.ConnectDualScreenFeature = true;
            }
        }
    }

    /// <summary>
    /// Uses the same flag precedence as DualScreenSetting and returns a display label for the
    /// result.
    /// </summary>
    public string DualScreenNamed
    {
        get
        {
            if (VideosystemMacros != null)
            {
                if (VideosystemMacros.ConnectAlwaysDualScreenFeature)
                {
                    return "Dual Screen Plus";
                }
                else if (VideosystemMacros.ConnectDualScreenFeature)
                {
                    return "Dual Screen";
                }
                else if (VideosystemMacros.DualScreens)
                {
                    return "Screen Mirroring";
                }
            }

            return "Single Screen";
        }
    }

    /// <summary>
    /// True only when WebexDeviceId is neither null nor empty.
    /// </summary>
    public bool IsWebexDevice => !string.IsNullOrEmpty(WebexDeviceId);

    /// <summary>
    /// Preferences are added in list order, so the same connectivity types in a different order
    /// give a different hash. Macro flags contribute only when VideosystemMacros is not null.
    /// HashCode uses a per-process random seed, so the value changes between runs and cannot be
    /// stored for later comparison.
    /// </summary>
    public override int GetHashCode()
    {
        var hashcode = new HashCode();

        hashcode.Add(Connected);
        hashcode.Add(Enabled);
        hashcode.Add(Type);
        hashcode.Add(EndpointType);
        hashcode.Add(DialOption);
        hashcode.Add(ConnectivityType);
        hashcode.Add(PreferredDialOutLocation);
        hashcode.Add(IPAddress);
        hashcode.Add(Username);
        hashcode.Add(Password);
        hashcode.Add(URI);
        hashcode.Add(RoomName);
        hashcode.Add(RoomAddress);
        hashcode.Add(VmrPoolId);
        hashcode.Add(TemplateId);
        hashcode.Add(CertificateId);
        hashcode.Add(LobbyEnabled);
        hashcode.Add(DhcpTracking);

        if (ConnectivityPreferences != null)
        {
            foreach (var pref in ConnectivityPreferences)
            {
                hashcode.Add(pref);
            }
        }

        if (VideosystemMacros != null)
        {
            hashcode.Add(VideosystemMacros.AutoDial);
            hashcode.Add(VideosystemMacros.JoinById);
            hashcode.Add(VideosystemMacros.ConnectControl);
            hashcode.Add(VideosystemMacros.GoMacro);
            hashcode.Add(VideosystemMacros.DualScreens);
            hashcode.Add(VideosystemMacros.ConnectDualScreenFeature);
            hashcode.Add(VideosystemMacros.ConnectAlwaysDualScreenFeature);
            hashcode.Add(VideosystemMacros.JoinByIdPwdTeams);
            hashcode.Add(VideosystemMacros.JoinByIdPwdGoogle);
            hashcode.Add(VideosystemMacros.JoinByIdPwdZoom);
        }

        return hashcode.ToHashCode();
    }
}
