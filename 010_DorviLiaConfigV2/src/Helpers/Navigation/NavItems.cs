/*
 * Describes the configuration portal's pages as PageItem values: title, URL segment, icon,
 * optional header and descriptions, and a development flag. Every NavItems property is
 * expression-bodied, so each read builds a new PageItem, and a change made to one, such as setting
 * Separator, never reaches later reads. An item marked InDevelopment shows a "[DEV]" suffix in its
 * title. Url values are relative segments with no leading slash.
 */
using Telerik.SvgIcons;
using DorviLia.BlazorComponentLibrary.Icons;

namespace DorviLia.ConfigV2.Helpers.Navigation;

public static class NavItems
{
    /// <summary>
    /// Has no PageHeader or LongDescription, so both stay empty.
    /// </summary>
    public static PageItem Home => new()
    {
        Title = "Home",
        Url = "home",
        Icon = SvgIcon.Home
        ,
        IconVariant = "solid"
    };

    /// <summary>
    /// This header starts with a space, as do the dash-led headers below. Registrar's header is
    /// instead a complete phrase and pairs with ShowTitle false.
    /// </summary>
    public static PageItem Advanced => new()
    {
        Title = "Advanced",
        PageHeader = " configuration and features",
        Url = "advanced",
        Icon = SvgIcon.Gear,
        IconVariant = "solid"
    };

    /// <summary>
    /// Sets no IconVariant, so it stays null, because PageItem gives that property no default.
    /// </summary>
    public static PageItem JoinById => new()
    {
        Title = "JOIN by ID",
        PageHeader = " - Enable users to join online meetings by Meeting ID",
        Url = "joinbyid",
        Icon = SkyIcon.JoinById,
        LongDescription =
            "The Join-by-ID feature for CONNECT allows users to join MS Teams, Google Meet and Zoom meetings from their video system by using the native Meeting ID as found in meeting invitations.\n" +
            "This feature requires the meetings to have been processed by the DorviLia Management service. \n" +
            "By enabling this feature, the calendars of specific group members will have their meeting invites processed and provisioned in CONNECT"
    };

    /// <summary>
    /// The LongDescription lines are joined with "\n", so any line breaks the text shows come from
    /// those characters.
    /// </summary>
    public static PageItem ClickToJoin => new()
    {
        Title = "Click to JOIN",
        PageHeader = " - Enable users to join scheduled meetings with a single tap",
        LongDescription =
            "The \"Click to JOIN\" feature provides calendar integration and buttons to Cisco and HP Poly endpoints.\n" +
            "This requires access to your room resources' calendars. Meetings can then be sent to your endpoints by Webex Integration, HP Poly Connector or Cisco Macro.",
        Url = "clicktojoin",
        Icon = SkyIcon.Obtp
    };

    public static PageItem ScanToJoin => new()
    {
        Title = "Scan to JOIN",
        PageHeader = " - Enable users to join meetings by scanning a QR code",
        Url = "scantojoin",
        Icon = SvgIcon.QrCodeScanner,
        LongDescription =
            "Approve that \"Connect GO\" can read appointments of company employees when they log into the Scan to JOIN web page. This is needed so users can select the meeting that they want to join from their own calendar."
    };

    /// <summary>
    /// The explicit empty LongDescription equals the default.
    /// </summary>
    public static PageItem TrueViewEngage => new()
    {
        Title = "True View Engage",
        Icon = SvgIcon.QrCode,
        LongDescription = "",
        Url = "trueviewengage"
    };

    /// <summary>
    /// The only item with ShowTitle false; its PageHeader carries the full heading instead.
    /// </summary>
    public static PageItem Registrar => new()
    {
        Title = "Registrar",
        PageHeader = "CONNECT SIP Registrar",
        ShowTitle = false,
        Url = "registrar",
        Icon = SvgIcon.Globe,
        LongDescription = "SIP Domain and Credentials for supported video devices that are registering to and using the CONNECT SIP Registrar."
    };

    /// <summary>
    /// The Url segment "office365integration" does not follow the title. The M365 icon is shared
    /// with ExchangeIntegration.
    /// </summary>
    public static PageItem Microsoft365Integration => new()
    {
        Title = "Microsoft 365",
        LongDescription = "Connect to Microsoft 365 for calendar and meeting data",
        Url = "office365integration",
        Icon = SkyIcon.M365,
    };

    public static PageItem GoogleCalendarIntegration => new()
    {
        Title = "Google",
        LongDescription = "Connect to Google Calendar for room and meeting data",
        Url = "googlecalendarintegration",
        Icon = SkyIcon.Gcal
    };

    public static PageItem ExchangeIntegration => new()
    {
        Title = "Microsoft Exchange",
        LongDescription = "Connect to Microsoft Exchange EWS for room and meeting data",
        Url = "exchangeintegration",
        Icon = SkyIcon.M365
    };

    public static PageItem CiscoMeetingServer => new()
    {
        Title = "Cisco Meeting Server",
        LongDescription = "Configure Cisco Meeting Server connections for control, CDR collection, and VMR provisioning.",
        Url = "ciscomeetingserver",
        Icon = SvgIcon.Cloud,
        IconVariant = "outline"
    };

    public static PageItem VmrPools => new()
    {
        Title = "VMR Pools",
        LongDescription = "Manage one-time and pre-provisioned virtual meeting rooms, default pools, and allocation priority.",
        Url = "vmrpools",
        Icon = SkyIcon.VideoSystems
    };

    public static PageItem WebexIntegration => new()
    {
        Title = "Webex",
        PageHeader = " - Integrate with Webex Control Hub Workspaces",
        LongDescription =
            "Standard - The native integration between DorviLia and Webex Control Hub\n" +
            "Custom - A more manual way of integrating, used when Standard is not available ",
        Url = "webex",
        Icon = SkyIcon.WebexIcon
    };

    public static PageItem CiscoVideoSystems => new()
    {
        Title = "Cisco Video Systems",
        Url = "ciscovideosystems",
        Icon = SkyIcon.VideoSystems
    };

    public static PageItem Devices => new()
    {
        Title = "Devices",
        Url = "devices",
        Icon = SkyIcon.VideoSystems
    };

    public static PageItem MicrosoftTeams => new()
    {
        Title = "Microsoft Teams",
        Icon = SkyIcon.MSTeams,
        LongDescription = "Manage Microsoft Teams certificate mode, root certificates, and lobby auto-admit users for devices that need trusted Teams meeting access.",
        Url = "microsoftteams"
    };

    /// <summary>
    /// The Url is "matching" rather than a form of the title. InDevelopment false repeats the
    /// default.
    /// </summary>
    public static PageItem MeetingInviteDiagnostics => new()
    {
        Title = "Meeting Invite Diagnostics",
        PageHeader = " - Enable local troubleshooting of meeting invites",
        LongDescription =
            "This tool allows you to upload or copy and paste a meeting to see how DorviLia processes your specific meetings. This allows you to verify you are matching invite details correctly. It can also create a bundle that you can then email to support@dorvilia.com if further support is required.",
        Url = "matching",
        Icon = SvgIcon.InfoCircle,
        InDevelopment = false
    };

    public static PageItem ConfigBackup => new()
    {
        Title = "Config Backup",
        Url = "configbackup",
        Icon = SvgIcon.Upload,
        InDevelopment = false,
        LongDescription = "Download the active configuration as JSON or upload a JSON file and apply it to the database."
    };

    /// <summary>
    /// The only item with InDevelopment true, so its Title reads "Dev Tools [DEV]".
    /// </summary>
    public static PageItem DevTools => new()
    {
        Title = "Dev Tools",
        Url = "devtools",
        Icon = SvgIcon.Gear,
        IconVariant = "solid",
        
        InDevelopment = true,
        LongDescription =
            "Access development and maintenance utilities for resetting configuration setup data and generating test devices."
    };

    public static PageItem LookAndFeel => new()
    {
        Title = "Look & Feel",
        LongDescription = "Set your visual identity on devices and smart phones",
        Url = "lookandfeel",
        Icon = SvgIcon.Brush,
        IconVariant = "solid",
        InDevelopment = false
        
    };

    public static PageItem EmailTemplates => new()
    {
        Title = "Email Templates",
        LongDescription = "Edit and preview the HTML used in meeting invitations and notifications.",
        Url = "emailtemplates",
        Icon = SvgIcon.Envelope,
        IconVariant = "solid"
    };

    /// <summary>
    /// Sets no Icon, so it shows the QuestionCircle default, and no IconVariant, which stays null.
    /// </summary>
    public static PageItem NetworkAndSip => new()
    {
        Title = "Network & SIP",
        LongDescription = "SIP domains are used to identify video systems from your company's environment. All video systems using these configured domains are by default allowed to use the DorviLia CONNECT service.",
        Url = "networkandsip",
        InDevelopment = false
    };

    public static PageItem CertificateSettings => new()
    {
        Title = "Certificate Settings",
        LongDescription = "Manage certificate settings for the Configuration Portal.",
        Url = "certificatesettings",
        Icon = SvgIcon.Gear,
        IconVariant = "solid",
        InDevelopment = false
    };

    public static PageItem AdvancedKeys => new()
    {
        Title = "Advanced Keys",
        LongDescription = "Manage advanced configuration key/value pairs stored in the shared config.",
        Url = "advancedkeys",
        Icon = SvgIcon.Gear,
        IconVariant = "solid",
        InDevelopment = false
    };

    public static PageItem SystemStatus => new()
    {
        Title = "System Status",
        Url = "systemstatus",
        Icon = SvgIcon.ChartLineStacked,
        InDevelopment = false
    };

    public static PageItem Logs => new()
    {
        Title = "Logs",
        LongDescription = "Enable/disable debug logging, or create a full log bundle for the last 24 hours",
        Url = "logs",
        Icon = SvgIcon.FileZip,
        InDevelopment = false
    };

    public static PageItem ConnectApi => new()
    {
        Title = "CONNECT API",
        LongDescription = "Manage Auth Client and CONNECT API endpoint credentials.",
        Url = "connectapi",
        Icon = SvgIcon.Cloud,
        IconVariant = "outline",
        InDevelopment = false
    };

    public static PageItem Network => new()
    {
        Title = "Network",
        LongDescription = "Configure an outbound proxy for services that need external network access. Configure External Address for Configuration Portal",
        Url = "network",
        Icon = SvgIcon.Cloud,
        IconVariant = "outline",
        InDevelopment = false
    };

    /// <summary>
    /// Sets only a title, a URL and the QuestionCircle icon, which is already the default.
    /// </summary>
    public static PageItem ConferenceSettings => new()
    {
        Title = "Conference Settings",
        
        Url = "conferencesettings",
        Icon = SvgIcon.QuestionCircle
    };
}

/// <summary>
/// One navigation entry. Apart from Separator, every property is init-only and fixed once the
/// object is built.
/// </summary>
public class PageItem
{
    /// <summary>
    /// Computed on every read. With _title "Logs" it returns "Logs", or "Logs [DEV]" when
    /// InDevelopment is true.
    /// </summary>
    public string Title
    {
        get => InDevelopment ? $"{_title} [DEV]" : _title; 
        init => _title = value;
    }

    /// <summary>
    /// An item built without a Title gets an empty title, or " [DEV]" when InDevelopment is true.
    /// </summary>
    private readonly string _title = "";
    /// <summary>
    /// Has no initializer, so it is null unless set.
    /// </summary>
    public string IconVariant { get; init; }
    public bool ShowTitle { get; init; } = true;
    public string PageHeader { get; init; } = string.Empty;
    public string Url { get; init; } = "";
    /// <summary>
    /// Defaults to QuestionCircle, so an item without an icon still renders one.
    /// </summary>
    public ISvgIcon Icon { get; init; } = SvgIcon.QuestionCircle;
    public string LongDescription { get; init; } = string.Empty;
    public string ShortDescription { get; init; } = string.Empty;
    /// <summary>
    /// The only property with a public setter, so it can change after construction. On a NavItems
    /// value, that change is lost at the next read.
    /// </summary>
    public bool Separator { get; set; }
    public bool InDevelopment { get; init; }
}
