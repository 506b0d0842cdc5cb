/*
 * Holds string GUID identifiers for built-in matching rules, one constant per rule. Constants are
 * grouped by a platform prefix in the name followed by a suffix. The grouping exists only in the
 * names, since the values carry no platform marker. Code that tests for every rule of one platform
 * must therefore list each of that platform's constants.
 */
namespace DorviLia.Appliance.Core.Library.Models.Core.Matching;

public static class InternalruleIDs
{
    /// <summary>
    /// These are const, so C# copies each value into every assembly that reads it; changing a value
    /// requires rebuilding those assemblies. Nothing here stops two constants from sharing a value.
    /// </summary>
    public const string BLUEJEANS_defaultBody = "1e054ce0-84da-4b6c-bd83-9dccda4fd743";

    public const string GOOGLEMEET_foundInBody = "936e00fe-7d33-4964-a5a5-fa5d5e37ead1";
    /// <summary>
    /// PREPORT (567b6980 206b...1f52) | df232b0f-d58f-4367-89e4-3f4e3b8bc9bc
    /// </summary>
    public const string GOOGLEMEET_prematchNotWebexOrZoom = "e7d88297-5279-4cf2-89b2-9287cf06e98b";
    /// <summary>
    /// PREPORT (28b3e98f 8dd1...fa1e) | df232b0f-d58f-4367-89e4-3f4e3b8bc9bc
    /// </summary>
    public const string GOOGLEMEET_urlFoundInHeaders = "709a3b50-ebfd-4d90-99b7-50dc5aafe919";
    public const string GOOGLEMEET_protectedMimecast = "9b757fd8-a408-4beb-a2c9-6fe1f160d290";
    /// <summary>
    /// PREPORT (a0a17e37 601b...4231)
    /// </summary>
    public const string GOOGLEMEET_protectedBlackInMail = "7caaaa1b-1311-43f1-8b23-c6476172d9e2";

    public const string SKYPE_prematched_byGraphApi = "caa42156-30b2-4356-a6c3-d923dc05127e";
    public const string SKYPE_urlInSkypeSegment = "f350dd88-0ff9-431f-89ae-79e9769ea100";


    public const string DORVILIATOKEN_only = "b3f3e12e-80ed-412a-bf6f-17309a48f9e5";


    /// <summary>
    /// Add a new Teams rule here under its own GUID rather than reusing an existing one; otherwise
    /// the two rules' results cannot be told apart by id.
    /// </summary>
    public const string TEAMS_joinLinkWithoutTeamsArea = "7aba02fc-448a-46ab-8098-d62fd0ff0a25";
    /// <summary>
    /// PREPORT (7ab56c07 3f53...1eea)
    /// </summary>
    public const string TEAMS_prematched_byGoogleCalendar = "35a7ca9c-00c1-4ef0-93ee-e61e6eeeda54";
    public const string TEAMS_prematched_byGraphAPI = "9634e3e7-3a50-4c11-9814-026e07e6f295";
    public const string TEAMS_prematchOfOnlyMeetingtype = "e6fe5387-d9f1-47dc-bcfb-dc22138ddec7";
    public const string TEAMS_generic = "01944a7a-e616-7398-810f-a0cbbe1bcb2f";
    public const string TEAMS_protectedMimecast = "abc95339-0d1f-44b5-8643-e435f43e3851";
    /// <summary>
    /// PREPORT (16ed1ccf e44a...c57c) | aef38154-e74d-44d1-bf20-aaed672bb269
    /// </summary>
    public const string TEAMS_protectedMailInBlack = "019b6076-eceb-7c54-b29b-6adb22783a2a";
    /// <summary>
    /// PREPORT (74ace91b a64b...d134)
    /// </summary>
    public const string TEAMS_urlPersonalBody = "3220048f-ace2-4898-8d4d-18bbdf44a8ed";
    /// <summary>
    /// PREPORT: (0f588e51 00d0...3c19)
    /// </summary>
    public const string TEAMS_newGraphapiBooking = "0cefaf73-b084-474b-9dcb-08a9b115199c";

    public const string AMAZONCHIME_SipUri = "0485c2c5-b901-42cb-8a0f-804ddb61d92b";

    /// <summary>
    /// PREPORT: (c770ddb7 a7a8...8a83)
    /// </summary>
    public const string SIP_generic = "0194ad07-fbad-714e-832b-b952a8b10306";

    public const string VMR_onetime = "60763385-517c-4321-ab0a-b66d7bf15b91";
    public const string VMR_preprovisioned = "a0acf0d9-e292-4c88-8f8d-cfbdc0cc9c0b";

    public const string ZOOM_defaultBody = "129788af-3aa9-4be9-97cc-95f1ae761765";
    /// <summary>
    /// PREPORT (d92df60e 9f6c...e30e) | aef38154-e74d-44d1-bf20-aaed672bb269
    /// </summary>
    public const string ZOOM_mimecastProtected = "0197f4c9-943f-72e6-b3c8-10d453c90f4e";
    /// <summary>
    /// PREPORT (a47676d4 f9ce...f962) | aef38154-e74d-44d1-bf20-aaed672bb269
    /// </summary>
    public const string ZOOM_mailInBlackProtected = "31301963-aaef-4230-84ea-793f03a1e6f7";
    public const string ZOOM_prematched_byGoogleCalendar = "3faf1ac1-de2f-45d9-838d-77cc3ef88a3b";

    public const string WEBEX_prematched_byGoogleCalendar = "2abb95c5-a366-49f8-85ef-5b0435a9493d";
    /// <summary>
    /// This value also appears after the bar in the PREPORT notes of
    /// GOOGLEMEET_prematchNotWebexOrZoom and GOOGLEMEET_urlFoundInHeaders. Changing it leaves those
    /// notes naming a value no constant holds.
    /// </summary>
    public const string WEBEX_uriInBody = "df232b0f-d58f-4367-89e4-3f4e3b8bc9bc";
    /// <summary>
    /// Used by manual dialing
    /// </summary>
    public const string WEBEX_urlInBody = "0196d438-24e6-782a-b706-0ba2e14f2349";
    public const string WEBEX_uriInHeader = "5bba9ed6-6138-47c4-963f-ccbd239bd911";

    /// <summary>
    /// FACETIME_GraphAPI and FACETIME_Gcal are separate ids, so code handling any FaceTime match
    /// must check both values.
    /// </summary>
    public const string FACETIME_GraphAPI = "240f92ab-507e-4029-a55b-ac2f3ff4be6e";
    public const string FACETIME_Gcal = "d6b92bbc-389b-4fbc-b475-8dc88e2f2e4a";
}
