/*
 * Gives each configuration setting a fixed integer id, grouped by number range: general settings,
 * connections and rooms, proxy and join options, message templates, the control service, and
 * analysis figures. A second block then adds alternative names that reuse earlier ids. Every
 * member has an explicit value, so declaration order never changes a number, and an alias compiles
 * to exactly its target's integer. Because of the aliases, Enum.ToString on a shared value may
 * return either name. Enum.GetNames lists both names, and Enum.GetValues yields the shared number
 * once per name.
 */
namespace DorviLia.Appliance.Core.Library.Config
{
    /// <summary>
    /// The underlying type is int, and the ids are sparse, running from 1 to 3026. Casting an
    /// unlisted integer such as 70 to ConfigIds does not throw; it yields a value with no name, and
    /// Enum.IsDefined reports false for it.
    /// </summary>
    public enum ConfigIds
    {
        General_Settings_Admin_Contact_Email_Addresses = 1,
        General_Settings_Endpoint_Connection_Problems = 2,
        General_Settings_Date_Time_Problems = 3,
        General_Settings_License_Warnings = 4,
        General_Settings_Software_Upgrade = 5,

        /// <summary>
        /// 17 and 23 stand alone between the 1–5 block and the 57–79 block. Renumbering either
        /// would move both it and its alias further down to a different id.
        /// </summary>
        Connections = 17,
        Preserve_Existing_Bookings = 23,
        /// <summary>
        /// 00057 is decimal 57, and 00058 is 58. C# has no octal literals, so the leading zeros
        /// change nothing, and 59 follows on directly.
        /// </summary>
        CalendarConnection = 00057,
        EnableEWSEmulator =  00058,
        EnableBasicAuthenticationForEWSEmulator = 59,
        APIEWSEmulatorPassword = 60,
        /// <summary>
        /// Of the 57–61 ids, 61 has no alias below; 58, 59 and 60 are also reachable under the
        /// APIEWS_ names.
        /// </summary>
        SetCustomControlConnectionUsernamePassword = 61,
        /// <summary>
        /// Rooms (64) is the same value as CallHandlingRoomsList. Using both as keys in one
        /// dictionary therefore collides on a single key.
        /// </summary>
        Rooms = 64,
        Join_By_ID_Calendar_Address = 65,
        Join_By_ID_Show_Teams = 66,
        Join_By_ID_Show_Google_Meet = 67,
        Join_By_ID_Show_Zoom = 68,
        Join_By_ID_Calendar_Groups = 69,
        /// <summary>
        /// 70 has no name. The ids skip from 69 to 71 and then from 71 to 76.
        /// </summary>
        SynergySensors = 71,
        Join_Software_update_information = 76,
        Config_Tool_Configuration_Versions = 77,
        UseProxySensorsApi = 78,
        Control_Tool_Software_update_information = 79,

        /// <summary>
        /// The 100–160 block is not contiguous. 105–149, 152, 153, 156, 158 and 159 have no member.
        /// </summary>
        General_Settings_CMS_Host_profile = 100,
        General_Settings_CMS_Guest_profile = 101,
        General_Settings_Export = 102,
        General_Settings_Import = 103,
        General_Generate_Certificate = 104,
        General_Settings_Agree_to_EULA = 150,
        General_Settings_Agree_to_data_collection = 151,
        General_Settings_TLS_Verify = 154,
        General_Settings_Enable_Phonebook = 155,
        General_Settings_Booking_Organiser_Email_Address = 157,
        General_Settings_Authentication_Type = 160,

        TeamsRootCertificate = 200,
        TeamsRootCertificatePassword = 201,
        TeamsCertificatesAutoMode = 202,

        /// <summary>
        /// 892 has no neighbours; 203–891 and 893–999 are unnamed.
        /// </summary>
        Appliance_Types = 892,

        /// <summary>
        /// 1001–1022 are unnamed, so the join and proxy settings start at 1023 right after this id.
        /// </summary>
        JoinLicense = 1000,
        Network_External_Ip_Address = 1023,
        /// <summary>
        /// 1024–1031 each carry a second name below: the four VideoSystemProxyServer aliases and
        /// the four Connect aliases. 1032 and 1033 have none.
        /// </summary>
        ProxyServerAddress = 1024,
        ProxyServerPort = 1025,
        ProxyServerUsername = 1026,
        ProxyServerPassword = 1027,
        UseProxyVideoSystems = 1028,
        UseProxyCalendarAPIs = 1029,
        UseProxyMCUGateway = 1030,
        UseProxyLicenseAndUpgrades = 1031,
        UseProxyResolveExternalSkype = 1032,
        UseProxyForWebexApi = 1033,
        Join_Enable_IVR_Dial_In_Into_Skype_meetings = 1034,
        Join_Exchange_Resource_Email_Address = 1035,
        /// <summary>
        /// 1036 sits between two aliased ids (1035 and 1037) but has no alias itself.
        /// </summary>
        Join_Enable_VMR_Pools = 1036,
        Join_Calendar_Resource_Email_Address = 1037,
        Join_Conference_Start_Buffer_minutes = 1038,
        Join_Conference_End_Buffer_minutes = 1039,
        Join_Retry_Count_On_Dial_Outs = 1040,
        Join_Retry_Delay_Between_Each_Attempt_seconds = 1041,
        Join_Hide_Non_Video_Meetings_From_Video_System = 1042,
        Join_Disconnect_Auto_Dialled_Participants_at_conference_end = 1043,
        EnableConferenceWarning = 1044,
        Join_Conference_end_warning_text = 1045,
        Join_Conference_ending_text = 1046,
        Join_Conference_cancelled_text = 1047,
        Join_Message_display_duration_seconds = 1048,
        Join_Message_display_mode_in_video = 1049,
        Join_Message_display_mode_in_chat = 1050,
        /// <summary>
        /// 1053 has no name, so the ids jump from 1052 to 1054.
        /// </summary>
        ConferenceEndWarningTimeIntervals = 1051,
        ConferenceEndWarningRelativeToEndBufferTime = 1052,
        Join_Meeting_manager_display_name = 1054,
        Join_Pexip_reverse_proxy_conference_node = 1055,
        MatchingRules = 1056,
        Join_Create_VMR_meetings_only_when_resoure_account_is_added = 1057,
        /// <summary>
        /// 1058–1064 and 1067 are unnamed. The ids jump from 1057 to 1065 and from 1066 to 1068.
        /// </summary>
        VmrPools = 1065,
        VideoSystems = 1066,
        EmailDomains = 1068,
        JoinPolicies = 1069,
        Join_Send_dial_in_info_at_start_buffer = 1070,
        Join_Send_dial_in_info_to_internal_guests = 1071,
        Join_Send_dial_in_info_to_internal_guests_skype = 1072,
        Join_Send_dial_in_info_to_internal_guests_static_vmr = 1073,
        Join_Send_dial_in_info_to_external_guests = 1074,
        Join_Send_dial_in_info_to_external_guests_skype = 1075,
        Join_Send_dial_in_info_to_external_guests_static_vmr = 1076,
        Join_Send_dial_in_info_to_organizer = 1077,
        Join_Send_dial_in_info_to_organizer_skype = 1078,
        Join_Send_dial_in_info_to_organizer_static_vmr = 1079,
        Join_Send_dial_in_info_x_minutes_before_start = 1080,
        Join_Update_senders_calendar = 1081,
        General_Settings_Accumulate_meeting_updates = 1082,
        General_Settings_Calendar_sync_window_refresh_interval_days = 1083,
        General_Settings_Calendar_sync_window_size_days = 1084,
        General_Settings_Insert_skype_invite_template = 1085,
        General_Settings_ivrDomain = 1086,
        General_Settings_Strip_meeting_headers_for_polycom_endpoints = 1087,

        /// <summary>
        /// 1088–1105 are the ids that the template aliases below mostly point at. The exceptions
        /// are 1098 and 1106, which have no second name.
        /// </summary>
        Join_Dont_unbook_room_clicked = 1088,
        Join_Error_recurring_meeting = 1089,
        Join_External_invite = 1090,
        Join_External_invite_skype = 1091,
        Join_External_invite_static_vmr = 1092,
        Join_Fallback_header = 1093,
        Join_Host_pin = 1094,
        Join_Internal_invite = 1095,
        Join_Internal_invite_skype = 1096,
        Join_Internal_invite_static_vmr = 1097,
        Join_Notify_organizer_about_meeting_extension = 1098,
        Join_Notify_organizer_about_no_show = 1099,
        Join_Notify_organizer_about_invitations_shared_from_Synergy_CONTROL = 1100,
        Join_Organizer_invite = 1101,
        Join_Organizer_invite_skype = 1102,
        Join_Organizer_invite_static_vmr = 1103,
        Join_Recording_footer = 1104,
        Join_Skype_insertion_template = 1105,
        Join_Obtp_Policy = 1106,
        /// <summary>
        /// 1107 and 1108 are unnamed, so the CSV import id is 1109.
        /// </summary>
        General_Settings_CSV_Import = 1109,
        General_Settings_Key_value_pairs = 1110,
        Room_Resync = 1111,
        UseProxyRecordingService = 1112,

        Join_Forwarded_meeting_declined_template = 1113,
        Join_Forwarded_meeting_accepted_template = 1114,
        Join_Incompatible_meeting_room_template = 1115,

        Join_ForwardedMeetingNotifications = 1116,
        Join_AcceptedForwardedMeetingNotifications = 1117,
        Join_IncompatibleMeetingroomNotifications = 1118,
        /// <summary>
        /// 1119 and 1120 are unnamed, and the next block resumes at 1121.
        /// </summary>
        Join_Send_Dial_In_Info_To_Organizer_Cisco_Webex = 1121,
        Join_Send_Dial_In_Info_To_Internal_Guests_Cisco_Webex = 1122,
        Join_Send_Dial_In_Info_To_External_Guests_Cisco_Webex = 1123,
        Join_Send_Dial_In_Info_To_Organizer_Zoom = 1124,
        Join_Send_Dial_In_Info_To_Internal_Guests_Zoom  = 1125,
        Join_Send_Dial_In_Info_To_External_Guests_Zoom  = 1126,
        /// <summary>
        /// 1127–1129 and 1132–1139 are unnamed, so 1130, 1131 and 1140 stand between gaps.
        /// </summary>
        UseProxyForPAPI = 1130,
        SipDomain = 1131,
        DefaultCountry = 1140,
        Join_Insert_CONNECT_invite_template = 1141,
        Join_CONNECT_Teams_insertion_template = 1142,
        Join_CONNECT_GoogleMeet_insertion_template = 1143,
        Join_CONNECT_Zoom_insertion_template = 1144,


        /// <summary>
        /// These are separate ids from 1089, 1100 and 1088, which have similar names. Writing
        /// Join_Notifications_Error_Recurring_Meeting (1154) never touches
        /// Join_Error_recurring_meeting (1089).
        /// </summary>
        Join_Notifications_Error_Recurring_Meeting = 1154,
        Join_Notifications_Notify_Organizer_About_Invitations_Shared_From_Synergy_Control = 1155,
        Join_Notifications_Dont_Unbook_Room_Clicked = 1156,

        /// <summary>
        /// The control ids skip 2004, 2019, 2021–2023 and 2025–2027.
        /// </summary>
        Control_Bind_to_HTTP_URL = 2001,
        Control_Enable_HTTPS = 2002,
        Control_Bind_to_HTTPS_URL = 2003,
        Control_Certificate_password = 2005,
        Control_Use_Windows_Authentication = 2006,
        Control_Windows_Authorization_Group = 2007,
        Control_Use_OAuth = 2008,
        Control_Domain = 2009,
        Control_Instance = 2010,
        Control_Tenant_id = 2011,
        Control_User_group = 2012,
        Control_Client_Id = 2013,
        Control_Client_secret = 2014,
        Control_Redirect_URI_after_user_Login = 2015,
        Control_API_URL = 2016,
        Control_Username = 2017,
        Control_Password = 2018,
        Control_Enable_people_counter_reading = 2020,
        Control_Authentication_Type = 2024,
        Control_Enable_Service = 2028,


        /// <summary>
        /// 3001 and 3002 open the analysis block. 3018 is the only number in 3001–3026 without a
        /// member.
        /// </summary>
        Tags = 3001,
        AnalyzeUsers = 3002,
        Analyze_Ground_transport_speed = 3003,
        Analyze_Ground_transport_fixed_travel_time_minutes = 3004,
        Analyze_Ground_transport_C02_emission_kg_km = 3005,
        Analyze_Ground_transport_cost_per_Km = 3006,
        Analyze_Ground_transport_fixed_cost = 3007,
        Analyze_Air_transport_speed_km_h = 3008,
        Analyze_Air_transport_fixed_travel_time_minutes = 3009,
        Analyze_Air_transport_C02_emission_kg_km = 3010,
        Analyze_Air_transport_cost_per_Km = 3011,
        Analyze_Air_transport_fixed_cost = 3012,
        /// <summary>
        /// 3019–3024 are declared before 3013–3017, which is harmless because every value is
        /// explicit. Enum.GetValues returns members sorted by value, so 3013 still comes before
        /// 3019.
        /// </summary>
        Analyze_Minimum_Distance_For_Air_Travel_km = 3019,
        Analyze_Minimum_Meeting_Duration_Threshold_seconds = 3020,
        Analyze_Minimum_Distance_For_Travel_km = 3021,
        Analyze_Maximum_Distance_For_Travel_km = 3022,
        Analyze_Sites_That_Travel_For_Each_Meeting_percent = 3023,
        Analyze_Sites_That_Travel_Removal_Order = 3024,
        AnalyzeDailyWorkHours = 3013,
        AnalyzeYearlyWorkDays = 3014,
        AnalyzeRoomCostPerHour = 3015,
        AnalyzeMinimumCallDuration = 3016,
        AnalyzeMaximumCallDuration = 3017,
        /// <summary>
        /// 3025 and 3026 close the range, making 3026 the largest id in the enum.
        /// </summary>
        Analyze_Local_Regional_Settings = 3025,
        Analyze_Timezone = 3026,

        // Other names that callers use for the ids above (email templates in 015, the settings
        // that 029's ConfigAdapter reads, the lists that 006's CSV import reads and writes). Each
        // shares its id, so both names read and write the same config row.
        AdminContactemail = General_Settings_Admin_Contact_Email_Addresses,
        /// <summary>
        /// An alias is the same constant as its target. A switch with both case
        /// ConfigIds.General_Settings_Endpoint_Connection_Problems and case
        /// ConfigIds.NotifyEndpointConnectionError fails to compile with a duplicate case label.
        /// </summary>
        NotifyEndpointConnectionError = General_Settings_Endpoint_Connection_Problems,
        NotifyTimeDateProblems = General_Settings_Date_Time_Problems,
        NotifyLicenseWarnings = General_Settings_License_Warnings,
        NotifySoftwareUpgrade = General_Settings_Software_Upgrade,
        /// <summary>
        /// Example: (int)ConfigIds.CallManagerConnections is 17, and
        /// ConfigIds.CallManagerConnections == ConfigIds.Connections is true.
        /// </summary>
        CallManagerConnections = Connections,
        /// <summary>
        /// EnableCoexistMode is 23.
        /// </summary>
        EnableCoexistMode = Preserve_Existing_Bookings,
        /// <summary>
        /// APIEWS_Emulator resolves to 00058, that is 58.
        /// </summary>
        APIEWS_Emulator = EnableEWSEmulator,
        APIEWS_BasicAuth = EnableBasicAuthenticationForEWSEmulator,
        APIEWS_Password = APIEWSEmulatorPassword,
        CallHandlingRoomsList = Rooms,
        /// <summary>
        /// Only 65 of the 65–69 ids gets a second name.
        /// </summary>
        JoinByIdResourceAccount = Join_By_ID_Calendar_Address,
        VideoSystemProxyServerAddress = ProxyServerAddress,
        VideoSystemProxyServerPort = ProxyServerPort,
        VideoSystemProxyServerUsername = ProxyServerUsername,
        VideoSystemProxyServerPassword = ProxyServerPassword,
        /// <summary>
        /// These four resolve to 1028, 1029, 1030 and 1031 in order.
        /// </summary>
        ConnectVideoSystems = UseProxyVideoSystems,
        ConnectExchangeServer = UseProxyCalendarAPIs,
        ConnectPexipMCU = UseProxyMCUGateway,
        ConnectUpgradeService = UseProxyLicenseAndUpgrades,
        /// <summary>
        /// IvrEnabled is 1034, IvrResourAccount is 1035, and OBTPResourceaccount is 1037.
        /// </summary>
        IvrEnabled = Join_Enable_IVR_Dial_In_Into_Skype_meetings,
        IvrResourAccount = Join_Exchange_Resource_Email_Address,
        OBTPResourceaccount = Join_Calendar_Resource_Email_Address,
        /// <summary>
        /// DefaultStartBuffer is 1038 and DefaultEndBuffer is 1039. The two retry aliases that
        /// follow are 1040 and 1041.
        /// </summary>
        DefaultStartBuffer = Join_Conference_Start_Buffer_minutes,
        DefaultEndBuffer = Join_Conference_End_Buffer_minutes,
        DialoutRetryAttempts = Join_Retry_Count_On_Dial_Outs,
        DialoutRetrySeconds = Join_Retry_Delay_Between_Each_Attempt_seconds,
        ExcludeNonVideoMeetings = Join_Hide_Non_Video_Meetings_From_Video_System,
        DisconnectAutodialled = Join_Disconnect_Auto_Dialled_Participants_at_conference_end,
        /// <summary>
        /// These cover 1044–1046; 1047 keeps only its original name.
        /// </summary>
        ConferenceEndWarningEnabled = EnableConferenceWarning,
        ConferenceEndWarningMessage = Join_Conference_end_warning_text,
        ConferenceEndMessage = Join_Conference_ending_text,
        /// <summary>
        /// VMRList is 1065 and VideoSystemList is 1066.
        /// </summary>
        VMRList = VmrPools,
        VideoSystemList = VideoSystems,
        DontUnbookClicked = Join_Dont_unbook_room_clicked,
        ErrorRecurringMeeting = Join_Error_recurring_meeting,
        ExternalInvite = Join_External_invite,
        ExternalInviteSkype = Join_External_invite_skype,
        ExternalInviteStaticVmr = Join_External_invite_static_vmr,
        EmailTemplateFallbackHeader = Join_Fallback_header,
        HostPin = Join_Host_pin,
        InternalInvite = Join_Internal_invite,
        InternalInviteSkype = Join_Internal_invite_skype,
        InternalInviteStaticVmr = Join_Internal_invite_static_vmr,
        /// <summary>
        /// EmailTemplateFollowUp points at 1099, not 1098.
        /// </summary>
        EmailTemplateFollowUp = Join_Notify_organizer_about_no_show,
        NotifyOrganizerInvitationsShared = Join_Notify_organizer_about_invitations_shared_from_Synergy_CONTROL,
        OrganizerInvite = Join_Organizer_invite,
        OrganizerInviteSkype = Join_Organizer_invite_skype,
        OrganizerInviteStaticVmr = Join_Organizer_invite_static_vmr,
        EmailTemplateRecordingFooter = Join_Recording_footer,
        EmailTemplateConnectSkypeInsertionTemplate = Join_Skype_insertion_template,
        EmailTemplateForwardedMeetingDeclined = Join_Forwarded_meeting_declined_template,
        EmailTemplateForwardedMeetingAccepted = Join_Forwarded_meeting_accepted_template,
        EmailTemplateIncompatibleMeetingRoom = Join_Incompatible_meeting_room_template,
        /// <summary>
        /// SIP_domain and SipDomain are both 1131.
        /// </summary>
        SIP_domain = SipDomain,
        /// <summary>
        /// These cover 1142–1144. 1141 has no second name.
        /// </summary>
        TeamsConnectInsertionTemplate = Join_CONNECT_Teams_insertion_template,
        GoogleMeetConnectInsertionTemplate = Join_CONNECT_GoogleMeet_insertion_template,
        ZoomConnectInsertionTemplate = Join_CONNECT_Zoom_insertion_template
    }
}
