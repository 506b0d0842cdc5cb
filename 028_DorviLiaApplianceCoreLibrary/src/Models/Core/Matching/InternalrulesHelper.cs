/*
 * Builds the built-in rules that sort meeting invitations by conference vendor. Each vendor method
 * creates new Rule objects. Each rule holds an optional regex list, the part of the invitation to
 * search (head, body or both), a data type, and a complex-rule handler that gets its own logger
 * from the factory passed in. CreateMatchingrules joins those lists and then rewrites priorities
 * from one ordered id sequence, so that sequence, not list order, sets the ranking numbers. Seven
 * static join and migration rules with fixed high priorities go at the end, and a formatter prints
 * any rule list as a fixed-width text table.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using System.Linq;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;
using System.Text.RegularExpressions;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching
{
    /// <summary>
    /// Every method is static and builds the internal rules again on each call. Two calls therefore
    /// return different internal Rule objects but the same seven join rule instances, which live in
    /// the public static fields at the end of the class.
    /// </summary>
    public static class InternalrulesHelper
    {
        //|------------------|
        //|  HELPER METHODS  |
        //|------------------|

        public static List<Rule> CreateMatchingrules(ILoggerFactory loggerFactory)
        {
            // The 30 internal rules start at priority int.MaxValue, except the two VMR rules,
            // which start at 1 and 2. Every one of the 30 ids is listed in the priority sequence,
            // so none of these starting values is kept after the next step.
            var rules = CreateAllInternalRules(loggerFactory);
            // Ordering runs on the internal rules only. The join rule ids are not in the sequence,
            // so they would keep their fixed priorities of 1000000 to 1000006 even if they were
            // added first. Those values stay above 32, the highest number the sequence gives out.
            SetRulePriorities(rules);           
            // The join rules are static fields, so every returned list holds the same seven
            // instances. A change made to one of them through any list, such as a new Priority,
            // shows up for every caller that holds an earlier or later result.
            rules.AddRange( addmatchingrules_JoinFakeRules() );
            
            // The list holds 37 entries: the 30 internal rules in creation order, then the 7 join
            // rules. It is not sorted by priority.
            return rules;
        }

        //CreateMatchingrules() helper method
        private static List<Rule> CreateAllInternalRules(ILoggerFactory loggerFactory)
        {
            // Filled vendor by vendor: 2 VMR, 8 Teams, 5 GoogleMeet, 4 Zoom, 4 Webex, 2 Skype, and
            // 1 each for Chime, BlueJeans, FaceTime, SIP and the token rule, 30 in all.
            var rules = new List<Rule>();
            // The call order here only sets where each rule sits in the returned list and in the
            // printed overview; SetRulePriorities decides the numbers. Each method gets the same
            // factory, and every rule makes its own handler and logger, so no handler instance is
            // shared between two rules.
            rules.AddRange(AddMacthingRules_AMAZONCHIME_outlook(loggerFactory));
            rules.AddRange(addmatchingrules_BLUEJEANS(loggerFactory));
            rules.AddRange(addmatchingrules_GOOGLEMEET(loggerFactory));
            rules.AddRange(AddMatchingRules_APPLE_FACETIME_graph(loggerFactory));
            rules.AddRange(addmatchingrules_MICROSOFT_SKYPE(loggerFactory));
            rules.AddRange(addmatchingrules_MICROSOFT_TEAMS(loggerFactory));
            rules.AddRange(AddMacthingRules_SIP(loggerFactory));
            rules.AddRange(addmatchingrules_VMR(loggerFactory));
            rules.AddRange(addmatchingrules_WEBEX(loggerFactory));
            rules.AddRange(addmatchingrules_ZOOM(loggerFactory));
            // The token-only rule comes last in list order but gets priority 30 from the sequence.
            // That places it ahead of SIP_generic (31) and the Graph Skype rule (32) in the
            // numbering.
            rules.AddRange(addmatchingrules_Dorviliatokenonly(loggerFactory));

            // Returns the internal rules only. Their priorities are still the constructor values
            // until SetRulePriorities runs on this list.
            return rules;
        }

        //CreateMatchingrules() helper method
        private static void SetRulePriorities(List<Rule> rules)
        {
            // An id's position in this list plus one becomes its priority, so the first entry gets
            // 1 and the last gets 32. To change precedence, move lines here. For example, moving
            // TEAMS_generic to third place would give it 3 and push TEAMS_urlPersonalBody and
            // every entry after it down by one. The two entries without a trailing name match none
            // of the 30 rules built here, so priorities 12 and 17 go to no rule. Entries must be
            // lowercase and hyphenated to match Guid.ToString().
            List<string> sortedSequence = [
                 //VMRs
                 "60763385-517c-4321-ab0a-b66d7bf15b91", //VMR_onetime
                 "a0acf0d9-e292-4c88-8f8d-cfbdc0cc9c0b", //VMR_preprovisioned
                 "3220048f-ace2-4898-8d4d-18bbdf44a8ed", //TEAMS_urlPersonalBody
                 "9634e3e7-3a50-4c11-9814-026e07e6f295", //TEAMS_prematched_byGraphAPI
                 "e7d88297-5279-4cf2-89b2-9287cf06e98b", //GOOGLEMEET_prematchNotWebexOrZoom
                 "709a3b50-ebfd-4d90-99b7-50dc5aafe919", //GOOGLEMEET_urlFoundInHeaders
                 "2abb95c5-a366-49f8-85ef-5b0435a9493d", //WEBEX_prematched_byGoogleCalendar
                 "3faf1ac1-de2f-45d9-838d-77cc3ef88a3b", //ZOOM_prematched_byGoogleCalendar
                 "35a7ca9c-00c1-4ef0-93ee-e61e6eeeda54", //TEAMS_prematched_byGoogleCalendar
                 "5bba9ed6-6138-47c4-963f-ccbd239bd911", //WEBEX_uriInHeader
                 "01944a7a-e616-7398-810f-a0cbbe1bcb2f", //TEAMS_generic
                 "0cefaf73-b084-474b-9dcb-08a9b115199c",
                 "abc95339-0d1f-44b5-8643-e435f43e3851", //TEAMS_protectedMimecast
                 "019b6076-eceb-7c54-b29b-6adb22783a2a", //TEAMS_protectedMailInBlack
                 "0485c2c5-b901-42cb-8a0f-804ddb61d92b", //AMAZONCHIME_SipUri
                 "240f92ab-507e-4029-a55b-ac2f3ff4be6e", //FACETIME_GraphAPI
                 "d6b92bbc-389b-4fbc-b475-8dc88e2f2e4a",
                 "936e00fe-7d33-4964-a5a5-fa5d5e37ead1", //GOOGLEMEET_foundInBody
                 "df232b0f-d58f-4367-89e4-3f4e3b8bc9bc", //WEBEX_uriInBody
                 "1e054ce0-84da-4b6c-bd83-9dccda4fd743", //BLUEJEANS_defaultBody
                 "129788af-3aa9-4be9-97cc-95f1ae761765", //ZOOM_defaultBody
                 "e6fe5387-d9f1-47dc-bcfb-dc22138ddec7", // TEAMS_prematchOfOnlyMeetingtype
                 "7aba02fc-448a-46ab-8098-d62fd0ff0a25", // TEAMS_joinLinkWithoutTeamsArea
                 "9b757fd8-a408-4beb-a2c9-6fe1f160d290", // GOOGLEMEET_protectedMimecast
                 "7caaaa1b-1311-43f1-8b23-c6476172d9e2", // GOOGLEMEET_protectedBlackInMail
                 "0197f4c9-943f-72e6-b3c8-10d453c90f4e", // ZOOM_mimecastProtected
                 "31301963-aaef-4230-84ea-793f03a1e6f7", // ZOOM_mailInBlackProtected
                 "0196d438-24e6-782a-b706-0ba2e14f2349", // WEBEX_urlInBody
                 "f350dd88-0ff9-431f-89ae-79e9769ea100", // SKYPE_urlInSkypeSegment
                 "b3f3e12e-80ed-412a-bf6f-17309a48f9e5", // DORVILIATOKEN_only
                 "0194ad07-fbad-714e-832b-b952a8b10306", // SIP_generic
                 "caa42156-30b2-4356-a6c3-d923dc05127e" // Graph SKYPE url
             ];

            // startPriority keeps its default of 1, so with 32 ids the numbers run from 1 to 32.
            SetPriorityOrdering(rules, sortedSequence);
        }

        //CreateMatchingrules() helper method 
        private static void SetPriorityOrdering(List<Rule> rules, List<String> sortedSequence, int startPriority = 1)
        {
            // The loop walks the sequence, not the rules. A rule whose id is missing from the
            // sequence is never touched and keeps its constructor priority. An id with no matching
            // rule is skipped, but it still uses up its position, so the numbers after it do not
            // shift.
            foreach (var id in sortedSequence)
            {
                // Guid.ToString() returns the hyphenated lowercase form, so a match needs the id
                // written exactly that way; an uppercase or brace-wrapped entry would match
                // nothing. If two rules shared a UniqueId, only the first one in list order would
                // get a priority.
                var rule = rules.FirstOrDefault(r => r.UniqueId.ToString() == id);
                // FirstOrDefault returns null when no rule has this id. That happens for the two
                // unnamed entries, and without this check they would throw.
                if (rule != null)
                {
                    // IndexOf returns the first position of the id, so an id listed twice would
                    // take the first position's number at both places. Example:
                    // TEAMS_urlPersonalBody is at index 2, so with startPriority 1 it gets 3. The
                    // number comes from the position, not from a counter, which is why skipped ids
                    // leave gaps.
                    rule.Priority = sortedSequence.IndexOf(id) + startPriority;
                }
            }
        }
        
        /// <summary>
        /// Returns one body rule for BlueJeans links. It gets priority 20 from the sequence.
        /// </summary>
        private static List<Rule> addmatchingrules_BLUEJEANS(ILoggerFactory loggerFactory){
            return new List<Rule>() {               
                new Rule(uniqueId:      new Guid("1e054ce0-84da-4b6c-bd83-9dccda4fd743"),
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue,
                        ruleEnum:       MatchingruleEnum.BlueJeans_in_body,
                        basicmeetingtype:      BasicmeetingtypeEnum.BlueJeans,
                        description:    "An URL with bluejeans.com.",
                        regexes:        new List<RuleRegexdata> {
                                              new RuleRegexdata { Expression = @"https://[a-z0-9\-_\.]*bluejeans.com/(\d+)", Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }
                                        },
                        dataType:       Rule.DatatypeEnum.Url,
                        replacement:    @"\1@bjn.vc",
                        appliesTo:      RuleappliestoEnum.All_invitations,
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new BlueJeans(loggerFactory.CreateLogger<BlueJeans>()),
                        dependencynames:    null,
                        description2: "BLUEJEANS_defaultBody"
                    ),                
            };
        }           
        
        /// <summary>
        /// Returns five GoogleMeet rules: a metadata prematch with no regex, a header search, and
        /// three body searches for plain, Mimecast-wrapped and MailInBlack-wrapped join links.
        /// </summary>
        private static List<Rule> addmatchingrules_GOOGLEMEET(ILoggerFactory loggerFactory)
        {
            // The prematch rule has regexes null and preferMetadataMatch true, so it has no
            // pattern of its own. The header rule and the first body rule share the same
            // GoogleMeetRegexHelper expression. They differ only in where they search and what
            // they report: a Url from the header, only the meeting type from the body. The three
            // body rules share ruleEnum Hangout_Meet and can be told apart only by UniqueId and
            // description2. Their priorities are 5, 6, 18, 24 and 25 in list order.
            return new List<Rule>() {
                new Rule(uniqueId:      new Guid("e7d88297-5279-4cf2-89b2-9287cf06e98b"),
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue,
                        ruleEnum:       MatchingruleEnum.GoogleHangoutMeet_fromApi,
                        basicmeetingtype:      BasicmeetingtypeEnum.GoogleMeet,
                        description:    "GoogleCalendarAPI prematch GoogleMeet, field:'googleevnt.HangoutLink'.",
                        regexes:        null,
                        dataType:       Rule.DatatypeEnum.Url,
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations,
                        preferMetadataMatch: true,
                        contenttype:    Rule.ContentTypeEnum.Head,
                        complexRule:        new GoogleMeet(loggerFactory.CreateLogger<GoogleMeet>()),
                        dependencynames:    null,
                        description2: "GOOGLEMEET_prematchNotWebexOrZoom"
                    ),

                new Rule( uniqueId:      new Guid("709a3b50-ebfd-4d90-99b7-50dc5aafe919"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.GoogleHangoutMeet_fromEntrypoints, 
                        basicmeetingtype:      BasicmeetingtypeEnum.GoogleMeet, 
                        description:    "GoogleMeet URLs (meet.google.com) in the headers.", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = GoogleMeetRegexHelper.RegexGoogleMeetUrl, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }                                             
                                        }, 
                        dataType:       Rule.DatatypeEnum.Url, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Head,
                        complexRule:        new GoogleMeet(loggerFactory.CreateLogger<GoogleMeet>()),
                        dependencynames:    null,
                        description2: "GOOGLEMEET_urlFoundInHeaders"
                    ),                
                                
                new Rule( uniqueId:      new Guid("936e00fe-7d33-4964-a5a5-fa5d5e37ead1"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Hangout_Meet, 
                        basicmeetingtype:      BasicmeetingtypeEnum.GoogleMeet, 
                        description:    "Finds Hangout URLs (meet.google.com) in the body.", 
                        regexes:        new List<RuleRegexdata> {
                                              new RuleRegexdata { Expression = GoogleMeetRegexHelper.RegexGoogleMeetUrl, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }                                              
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new GoogleMeet(loggerFactory.CreateLogger<GoogleMeet>()),
                        dependencynames:    null,
                        description2: "GOOGLEMEET_foundInBody"
                    ),
                
                new Rule( uniqueId:      new Guid("9b757fd8-a408-4beb-a2c9-6fe1f160d290"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Hangout_Meet,
                        basicmeetingtype:      BasicmeetingtypeEnum.GoogleMeet, 
                        description:    "GoogleMeet meeting where links are protected with protect-[us/eu/no].mimecast.com", 
                        regexes:        new List<RuleRegexdata> {
                                              new RuleRegexdata { Expression = GoogleMeetRegexHelper.RegexMimecastProtectedGoogleMeetUrl, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }                                              
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new GoogleMeet(loggerFactory.CreateLogger<GoogleMeet>()),
                        dependencynames:    null,
                        description2: "GOOGLEMEET_protectedMimecast"
                    ),
                
                new Rule( uniqueId:      new Guid("7caaaa1b-1311-43f1-8b23-c6476172d9e2"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Hangout_Meet, 
                        basicmeetingtype:      BasicmeetingtypeEnum.GoogleMeet, 
                        description:    "GoogleMeet meeting where links are protected with mailinblack.com", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = GoogleMeetRegexHelper.RegexMailInBlackProtectedGoogleMeetUrl, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline } 
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,                        
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new GoogleMeet(loggerFactory.CreateLogger<GoogleMeet>()),
                        dependencynames:    null,
                        description2: "GOOGLEMEET_protectedBlackInMail"
                    )

            };
        }

        /// <summary>
        /// Returns four Zoom rules: a GoogleCalendar prematch with no regex, and three body rules
        /// for direct, Mimecast-wrapped and MailInBlack-wrapped join links.
        /// </summary>
        private static List<Rule> addmatchingrules_ZOOM(ILoggerFactory loggerFactory)
        {
            // Unlike the Teams and GoogleMeet prematch rules, the Zoom prematch sets
            // preferMetadataMatch to false. The three body rules all use MeetingtypeOnly, so a hit
            // marks the invitation as Zoom without returning a Url. Priorities are 8 for the
            // prematch and 21, 26 and 27 for the body rules, so the two wrapped-link rules rank
            // after the plain body rule.
            var rules = new List<Rule>() {                
                new Rule( uniqueId:      new Guid("3faf1ac1-de2f-45d9-838d-77cc3ef88a3b"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Zoom_in_header, 
                        basicmeetingtype:      BasicmeetingtypeEnum.Zoom, 
                        description:    "GoogleCalendarAPI prematch Zoom uri/url in ConferenceData.EntryPoints.", 
                        regexes:        null, 
                        dataType:       Rule.DatatypeEnum.Url,
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Head,
                        complexRule:        new Zoom(loggerFactory.CreateLogger<Zoom>()),
                        dependencynames:    null,
                        description2: "ZOOM_prematched_byGoogleCalendar"
                    ),

                 new Rule( uniqueId:      new Guid("129788af-3aa9-4be9-97cc-95f1ae761765"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Zoom_in_body, 
                        basicmeetingtype:      BasicmeetingtypeEnum.Zoom, 
                        description:    "Finds Zoom URLs (zoomcrc.com) in the body.", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = ZoomRegexHelper.RegexZoomJoinLink, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new Zoom(loggerFactory.CreateLogger<Zoom>()),
                        dependencynames:    null,
                        description2: "ZOOM_defaultBody"
                    ),
                 new Rule( uniqueId:      new Guid("0197f4c9-943f-72e6-b3c8-10d453c90f4e"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Zoom_in_body, 
                        basicmeetingtype:      BasicmeetingtypeEnum.Zoom, 
                        description:    "Finds Mimecast protected Zoom URLs in the body.", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = ZoomRegexHelper.RegexMimecastProtectedZoomUrl, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new Zoom(loggerFactory.CreateLogger<Zoom>()),
                        dependencynames:    null,
                        description2: "ZOOM_mimecastProtected"
                    ),
                 new Rule( uniqueId:      new Guid("31301963-aaef-4230-84ea-793f03a1e6f7"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Zoom_in_body, 
                        basicmeetingtype:      BasicmeetingtypeEnum.Zoom, 
                        description:    "Finds MailInBlack protected Zoom URLs in the body.", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = ZoomRegexHelper.RegexMailInBlackProtectedGoogleMeetUrl, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new Zoom(loggerFactory.CreateLogger<Zoom>()),
                        dependencynames:    null,
                        description2: "ZOOM_mailInBlackProtected"
                    )
            };

            // Returns a new list each call. All four rules have ruleEnum Zoom_in_header or
            // Zoom_in_body and share BasicmeetingtypeEnum.Zoom.
            return rules;
        }

        /// <summary>
        /// Returns eight Teams rules: five body regex rules and three head prematch rules without
        /// regexes.
        /// </summary>
        private static List<Rule> addmatchingrules_MICROSOFT_TEAMS(ILoggerFactory loggerFactory)
        {
            // The capacity of 8 equals the eight rules in the initializer. None of the regex rules
            // sets IgnoreCase, so unlike most rules in this class their patterns are
            // case-sensitive. All eight use ruleEnum Teams_URI_in_Headers, even the five that
            // search the body; contenttype, not the enum, says where each one looks. The personal
            // rule reports MSTeamsPersonal and gets priority 3, ahead of every other Teams rule
            // (4, 9, 11, 13, 14, 22, 23).
            var rules = new List<Rule>(8) {               
                new Rule( uniqueId:      new Guid("01944a7a-e616-7398-810f-a0cbbe1bcb2f"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Teams_URI_in_Headers, 
                        basicmeetingtype:      BasicmeetingtypeEnum.MSTeams, 
                        description:    "Teams meeting found with generic rule.", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = MicrosoftTeamsRegexHelper.RegexGeneric, Options = RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.Innercontent, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new MicrosoftTeams(loggerFactory.CreateLogger<MicrosoftTeams>()),
                        dependencynames:    null,
                        description2: "TEAMS_generic"
                    ),                                                                   

                new Rule( uniqueId:      new Guid("abc95339-0d1f-44b5-8643-e435f43e3851"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue,  
                        ruleEnum:       MatchingruleEnum.Teams_URI_in_Headers, 
                        basicmeetingtype:      BasicmeetingtypeEnum.MSTeams, 
                        description:    "Teams meeting where links are protected by Mimecast (all links are replaced but has info about domain of original link).", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = MicrosoftTeamsRegexHelper.RegexMimecastProtectedTeamsBusinessInTeamsArea, Options = RegexOptions.Compiled | RegexOptions.Singleline } 
                                        }, 
                        dataType:       Rule.DatatypeEnum.Innercontent, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new MicrosoftTeams(loggerFactory.CreateLogger<MicrosoftTeams>()),
                        dependencynames:    null,
                        description2: "TEAMS_protectedMimecast"
                    ),
                 new Rule( uniqueId:      new Guid("019b6076-eceb-7c54-b29b-6adb22783a2a"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Teams_URI_in_Headers, 
                        basicmeetingtype:      BasicmeetingtypeEnum.MSTeams, 
                        description:    "Teams meeting where links are protected by MailInBlack (all links are replaced but has info about domain of original link).", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = MicrosoftTeamsRegexHelper.RegexMailInBlackProtectedTeamsBusinessInTeamsArea, Options = RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.Innercontent, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new MicrosoftTeams(loggerFactory.CreateLogger<MicrosoftTeams>()),
                        dependencynames:    null,
                        description2: "TEAMS_protectedMailInBlack"
                    ),

                new Rule( uniqueId:      new Guid("7aba02fc-448a-46ab-8098-d62fd0ff0a25"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Teams_URI_in_Headers, 
                        basicmeetingtype:      BasicmeetingtypeEnum.MSTeams, 
                        description:    "Teams meeting found in Google Calendar update emails where there are no 'teams area' around the join link.", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = MicrosoftTeamsRegexHelper.RegexJoinUrlWithoutUseOfTeamsArea, Options = RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new MicrosoftTeams(loggerFactory.CreateLogger<MicrosoftTeams>()),
                        dependencynames:    null,
                        description2: "TEAMS_joinLinkWithoutTeamsArea"
                    ),

               new Rule( uniqueId:      new Guid("3220048f-ace2-4898-8d4d-18bbdf44a8ed"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Teams_URI_in_Headers, 
                        basicmeetingtype:      BasicmeetingtypeEnum.MSTeamsPersonal, 
                        description:    "Regular Teams for personal (non-business) with 'https://teams.live.com/meet/'-links.", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = MicrosoftTeamsRegexHelper.RegexTeamsPersonalJoinUrl, Options = RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.Innercontent, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new MicrosoftTeams(loggerFactory.CreateLogger<MicrosoftTeams>()),
                        dependencynames:    null,
                        description2: "TEAMS_urlPersonalBody"
                ),

                //GraphAPI - new Rule pattern (Teams) 
                new Rule( uniqueId:      new Guid("9634e3e7-3a50-4c11-9814-026e07e6f295"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Teams_URI_in_Headers, 
                        basicmeetingtype:      BasicmeetingtypeEnum.MSTeams, 
                        description:    "GraphAPI prematch from stuff in headers++", 
                        regexes:        null, 
                        dataType:       Rule.DatatypeEnum.Url, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: true,
                        contenttype:    Rule.ContentTypeEnum.Head,
                        complexRule:        new MicrosoftTeams(loggerFactory.CreateLogger<MicrosoftTeams>()),
                        dependencynames:    null,
                        description2: "TEAMS_prematched_byGraphAPI"
                    ),

                //GoogleCalendar - new Rule pattern (Teams)
                new Rule( uniqueId:      new Guid("35a7ca9c-00c1-4ef0-93ee-e61e6eeeda54"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Teams_URI_in_Headers, 
                        basicmeetingtype:      BasicmeetingtypeEnum.MSTeams, 
                        description:    "GoogleCalendarAPI prematch Teams uri/url in ConferenceData.EntryPoints.", 
                        regexes:        null, 
                        dataType:       Rule.DatatypeEnum.Url,
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: true,
                        contenttype:    Rule.ContentTypeEnum.Head,
                        complexRule:        new MicrosoftTeams(loggerFactory.CreateLogger<MicrosoftTeams>()),
                        dependencynames:    null,
                        description2: "TEAMS_prematched_byGoogleCalendar"
                    ),                
                
                //ExchangeAPI - new Rule pattern (Teams)
                new Rule( uniqueId:      new Guid("e6fe5387-d9f1-47dc-bcfb-dc22138ddec7"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Teams_URI_in_Headers, 
                        basicmeetingtype:      BasicmeetingtypeEnum.MSTeams, 
                        description:    "ExchangeAPI(ews) prematch that only finds the meetingtype (no URL/URI++), in 'OnlineMeetingConfLink'-header.", 
                        regexes:        null, 
                        dataType:       Rule.DatatypeEnum.Url,  
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: true,
                        contenttype:    Rule.ContentTypeEnum.Head,
                        complexRule:        new MicrosoftTeams(loggerFactory.CreateLogger<MicrosoftTeams>()),
                        dependencynames:    null,
                        description2: "TEAMS_prematchOfOnlyMeetingtype"
                    )          
           };

           // All three prematch rules here set preferMetadataMatch true and search the head only.
           // The ExchangeAPI one still uses DatatypeEnum.Url even though it has no regex.
           return rules;
        }        

        /// <summary>
        /// Returns a single Amazon Chime rule that searches both head and body. It gets priority
        /// 15.
        /// </summary>
        private static List<Rule> AddMacthingRules_AMAZONCHIME_outlook(ILoggerFactory loggerFactory)
        {
            // \d* also accepts zero digits, so the domain with a trailing slash and no number
            // still matches; group 1 is the whole matched URL. Without IgnoreCase, the scheme and
            // host must be lowercase. Singleline changes nothing here, because every dot in the
            // pattern is escaped and there is no wildcard for it to affect.
            return new List<Rule>() {
               new Rule( uniqueId:      new Guid("0485c2c5-b901-42cb-8a0f-804ddb61d92b"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Chime_in_body, 
                        basicmeetingtype:      BasicmeetingtypeEnum.AmazonChime, 
                        description:    "Amazon Chime meeting; chime.aws URL, expects a '<MEETINGID>@meet.chime.in' URI.", 
                        regexes: new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = @"(https:\/\/chime\.aws\/\d*)", Options = RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.Url, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Both,
                        complexRule:        new AmazonChime(loggerFactory.CreateLogger<AmazonChime>()),
                        dependencynames:    null,
                        description2: "AMAZONCHIME_SipUri"
                    ),                                                              
            };
        }
        
        /// <summary>
        /// Returns a single FaceTime rule that searches the body. It gets priority 16.
        /// </summary>
        private static List<Rule> AddMatchingRules_APPLE_FACETIME_graph(ILoggerFactory loggerFactory)
        {
            // Without Singleline, .+ stops at the first line break. The capture therefore runs
            // from the join path to the end of that line, including any text that follows the link
            // on the same line. At least one character must follow the join path. The rule uses
            // the general ruleEnum Regex_Rule, not a FaceTime-specific value.
            return new List<Rule>() {
                new Rule( uniqueId:      new Guid("240f92ab-507e-4029-a55b-ac2f3ff4be6e"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Regex_Rule,
                        basicmeetingtype:      BasicmeetingtypeEnum.FaceTime, 
                        description:    "FaceTime meeting invited from ICal to Graph Calendar with start and end pattern", // https://facetime.apple.com/join?v=1
                        regexes:        new List<RuleRegexdata> {
                                              new RuleRegexdata { Expression = @"(https:\/\/facetime\.apple\.com\/join.+)", Options = RegexOptions.IgnoreCase | RegexOptions.Compiled }
                                        }, 
                        dataType:       Rule.DatatypeEnum.Url, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new FaceTime(loggerFactory.CreateLogger<FaceTime>()),
                        dependencynames:    null,
                        description2: "FACETIME_GraphAPI"
                ),                
            };
        }

        /// <summary>
        /// Returns two Skype rules: a body rule that looks inside a delimited segment, and a Graph
        /// prematch rule that has no regex.
        /// </summary>
        private static List<Rule> addmatchingrules_MICROSOFT_SKYPE(ILoggerFactory loggerFactory)
        {
            // Filled with two Add calls instead of an initializer; the result is the same
            // two-element list.
            var meetingTypeRules = new List<Rule>();
            // The first regex runs from the first run of at least 137 literal dots to the end of
            // the last such run. Greedy .* plus Singleline let it cross lines. It needs two such
            // runs, or one run of at least 274 dots. The second regex, from _expressionAnyUrl,
            // uses IgnoreCase without Singleline. dependencynames holds two host fragments; this
            // is the only rule here where it is not null. Priority is 29.
            meetingTypeRules.Add(
                new Rule(	
                        uniqueId: new Guid("f350dd88-0ff9-431f-89ae-79e9769ea100"),
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority: int.MaxValue,
                        ruleEnum: MatchingruleEnum.Skype_URI_in_Body,
                        basicmeetingtype: BasicmeetingtypeEnum.MSSkype,
                        description:"Takes first URL inside Skype-segment (ignores some specific urls).",
                        regexes: new List<RuleRegexdata> {
                            new RuleRegexdata{ Expression =  "[.]{137,}.*[.]{137,}",  Options = RegexOptions.Compiled | RegexOptions.Singleline },
                            new RuleRegexdata{ Expression =  _expressionAnyUrl,  Options = RegexOptions.IgnoreCase | RegexOptions.Compiled }
                        },
                        dataType:Rule.DatatypeEnum.Url,
                        replacement:null,
                        appliesTo:RuleappliestoEnum.All_invitations,
                        preferMetadataMatch: false,
                        contenttype:Rule.ContentTypeEnum.Body,
                        complexRule:new MicrosoftSkype(loggerFactory.CreateLogger<MicrosoftSkype>()),
                        dependencynames: new List<string>(){"play.google","itunes.apple"},
                        description2: "SKYPE_urlInSkypeSegment"
                        )
              );
            // Has no regex, prefers metadata and searches the head only. It is the last id in the
            // sequence, so it gets priority 32, the highest number given out. The sequence matches
            // on the id only, so the different wording of its trailing name there has no effect.
            meetingTypeRules.Add(
                new Rule( uniqueId:      new Guid("caa42156-30b2-4356-a6c3-d923dc05127e"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Skype_URI_in_Headers, 
                        basicmeetingtype:      BasicmeetingtypeEnum.MSSkype, 
                        description:    "GraphAPI prematched URL in header 'onlineMeeting.joinUrl' that is not an Teams URL.", 
                        regexes:        null, 
                        dataType:       Rule.DatatypeEnum.Url, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: true, 
                        contenttype:    Rule.ContentTypeEnum.Head,
                        complexRule:        new MicrosoftSkype(loggerFactory.CreateLogger<MicrosoftSkype>()),
                        dependencynames:    null,
                        description2: "SKYPE_prematched_byGraphApi")
                );

            // Returns the two rules in the order they were added: body rule first, Graph rule
            // second.
            return meetingTypeRules;
        }                  

        /// <summary>
        /// Returns four Webex rules: a GoogleCalendar prematch, a SIP header rule, a SIP body rule
        /// and a join URL body rule.
        /// </summary>
        private static List<Rule> addmatchingrules_WEBEX(ILoggerFactory loggerFactory)
        {
            // The header and body SIP rules share WebexRegexHelper.RegexWebexSipWithProtocol. The
            // header one returns a Uri at priority 10, and the body one returns only the meeting
            // type at priority 19. The join URL rule, for SIP addresses written without the sip:
            // prefix, gets 28, after the SIP body rule. Like the Zoom prematch, the prematch
            // (priority 7) has no regex and preferMetadataMatch false.
            var rules = new List<Rule>() {                
                 new Rule( uniqueId:      new Guid("2abb95c5-a366-49f8-85ef-5b0435a9493d"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Webex_in_header, 
                        basicmeetingtype:      BasicmeetingtypeEnum.CiscoWebex, 
                        description:    "GoogleCalendarAPI prematch WebEx uri/url in ConferenceData.EntryPoints.", 
                        regexes:        null, 
                        dataType:       Rule.DatatypeEnum.Url,
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Head,
                        complexRule:        new Webex(loggerFactory.CreateLogger<Webex>()),
                        dependencynames:    null,
                        description2: "WEBEX_prematched_byGoogleCalendar"
                    ),
                
                 new Rule( uniqueId:      new Guid("5bba9ed6-6138-47c4-963f-ccbd239bd911"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Webex_in_header, 
                        basicmeetingtype:      BasicmeetingtypeEnum.CiscoWebex, 
                        description:    "Header has SIP starting with 'sip:' and has the word webex after the @ (ignores if contains '@lync.').", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = WebexRegexHelper.RegexWebexSipWithProtocol, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.Uri, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Head,
                        complexRule:        new Webex(loggerFactory.CreateLogger<Webex>()),
                        dependencynames:    null,
                        description2: "WEBEX_uriInHeader"
                    ),
                 new Rule( uniqueId:      new Guid("df232b0f-d58f-4367-89e4-3f4e3b8bc9bc"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Webex_in_body, 
                        basicmeetingtype:      BasicmeetingtypeEnum.CiscoWebex, 
                        description:    "Body has SIP starting with 'sip:' and has the word webex after the @ (ignores if contains '@lync.').", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = WebexRegexHelper.RegexWebexSipWithProtocol, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new Webex(loggerFactory.CreateLogger<Webex>()),
                        dependencynames:    null,
                        description2: "WEBEX_uriInBody"
                    ),
                 new Rule( uniqueId:      new Guid("0196d438-24e6-782a-b706-0ba2e14f2349"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Webex_in_body, 
                        basicmeetingtype:      BasicmeetingtypeEnum.CiscoWebex, 
                        description:    "Body has a webex.com or ciscospark.com url. Detecting webex when sip uri does not have protocol (sip:).", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = WebexRegexHelper.RegexWebexJoinUrl, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new Webex(loggerFactory.CreateLogger<Webex>()),
                        dependencynames:    null,
                        description2: "WEBEX_urlInBody"
                    )
            };

            // Returns a new list each call, with four separate Webex handler instances.
            return rules;
        }  

        /// <summary>
        /// Returns one generic SIP rule that searches both head and body. At priority 31, it ranks
        /// after every vendor-specific regex rule in the sequence; only the Graph Skype prematch
        /// gets a higher number.
        /// </summary>
        private static List<Rule> AddMacthingRules_SIP(ILoggerFactory loggerFactory)
        {
            // Only the meeting type is reported (MeetingtypeOnly). Both the ruleEnum and the
            // meeting type are SipGeneric, so a hit here does not name a vendor.
            return new List<Rule>() {                
                new Rule( uniqueId:      new Guid("0194ad07-fbad-714e-832b-b952a8b10306"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.SipGeneric, 
                        basicmeetingtype:      BasicmeetingtypeEnum.SipGeneric, 
                        description:    "A generic SIP meeting.", 
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = SipGenericRegexHelper.RegexSipUri, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline }
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Both,
                        complexRule:    new SipGeneric(loggerFactory.CreateLogger<SipGeneric>()),
                        dependencynames:    null,
                        description2: "SIP_generic"
                )
            };
        }
        

        /// <summary>
        /// Returns one rule that spots the hybrid token marker in the body. It gets priority 30.
        /// </summary>
        private static List<Rule> addmatchingrules_Dorviliatokenonly(ILoggerFactory loggerFactory)
        {
            // The pattern is the literal marker text stored in _startOfDorviliaHybridToken. None
            // of its characters has special meaning outside a character class, so it matches that
            // exact text, ignoring case. Both the ruleEnum and the meeting type are Unclassified,
            // and the result is MeetingtypeOnly.
            var rules = new List<Rule>() {                
                new Rule( uniqueId: new Guid("b3f3e12e-80ed-412a-bf6f-17309a48f9e5"), 
                        categoryEnum: MatchingrulecategoryEnum.InternalSynergyRules,
                        priority:       int.MaxValue, 
                        ruleEnum:       MatchingruleEnum.Unclassified, 
                        basicmeetingtype:      BasicmeetingtypeEnum.Unclassified, 
                        description:    "DorviLia token.",  
                        regexes:        new List<RuleRegexdata> { 
                                              new RuleRegexdata { Expression = _startOfDorviliaHybridToken, Options = RegexOptions.IgnoreCase | RegexOptions.Compiled }
                                        }, 
                        dataType:       Rule.DatatypeEnum.MeetingtypeOnly, 
                        replacement:    null,
                        appliesTo:      RuleappliestoEnum.All_invitations, 
                        preferMetadataMatch: false,
                        contenttype:    Rule.ContentTypeEnum.Body,
                        complexRule:        new DorviliaComplexrule(loggerFactory.CreateLogger<DorviliaComplexrule>()),
                        dependencynames:    null,
                        description2: "DORVILIATOKEN_only"
                )
            };

            // Returns a new single-element list, with a new DorviliaComplexrule handler and logger
            // each call.
            return rules;
        }        

        /// <summary>
        /// Returns the two VMR rules, the only rules in this class with category VmrRules.
        /// </summary>
        private static List<Rule> addmatchingrules_VMR (ILoggerFactory loggerFactory)
        {
            // Both rules have no regex, prefer metadata and search head and body. They start at
            // priorities 1 and 2, and the sequence sets the same values again because their ids
            // come first in it. The one-time rule is the only internal rule with complexRule null.
            // Both descriptions are null, which the overview table prints as an empty description
            // column.
            var vmrRules = new List<Rule>() {
                new Rule(
                    uniqueId:           new Guid("60763385-517c-4321-ab0a-b66d7bf15b91"), 
                    categoryEnum:       MatchingrulecategoryEnum.VmrRules,
                    priority:           1, 
                    ruleEnum:       MatchingruleEnum.OneTimeVmr_uriPattern, 
                    basicmeetingtype:          BasicmeetingtypeEnum.OneTimeVMR, 
                    description:        null, 
                    regexes:        null, 
                    dataType:       Rule.DatatypeEnum.Url,
                    replacement:        null,
                    appliesTo:          RuleappliestoEnum.All_invitations, 
                    preferMetadataMatch:     true,
                    contenttype:        Rule.ContentTypeEnum.Both,
                    complexRule:        null,
                    dependencynames:        null,
                    description2: "VMR_onetime"
                ),
                new Rule(
                    uniqueId:           new Guid("a0acf0d9-e292-4c88-8f8d-cfbdc0cc9c0b"), 
                    categoryEnum:       MatchingrulecategoryEnum.VmrRules,
                    priority:           2, 
                    ruleEnum:       MatchingruleEnum.PreProvisionedVmr_uriPattern, 
                    basicmeetingtype:          BasicmeetingtypeEnum.PreProvisionedVMR, 
                    description:        null, 
                    regexes:        null, 
                    dataType:       Rule.DatatypeEnum.Url,
                    replacement:        null,
                    appliesTo:          RuleappliestoEnum.All_invitations, 
                    preferMetadataMatch:     true,
                    contenttype:        Rule.ContentTypeEnum.Both,
                    complexRule:        new PreProvisionedVMR(loggerFactory.CreateLogger<PreProvisionedVMR>()),
                    dependencynames:        null,
                    description2: "VMR_preprovisioned"
                )              
            };

            // Returns the two VMR rules in priority order, one-time first.
            return vmrRules;
        }

        /// <summary>
        /// Takes no logger factory because none of the join rules has a handler.
        /// </summary>
        private static List<Rule> addmatchingrules_JoinFakeRules()
        {
            // A new list each call, in fixed priority order from 1000000 to 1000006. The elements
            // are the static instances below, so they are shared across every result of
            // CreateMatchingrules.
            return new List<Rule>() {
                FakeOneTimeVmrRule,
                FakePreProvisionedVmrRule,
                MigrationOneTimeVmrRule,
                MigrationPreProvisionedVmrRule,
                MigrationTeamsRule,
                MigrationSkypeRule,
                MigrationStaticVmrRule
            };
        }
        
        //|-------------------|
        //|  END HELPER METHODS  |
        //|-------------------|
        private static string FixedWidth(string text, int fixedWidth)
        {
            // A null text gives a blank cell of full width, so a missing value still keeps the
            // later columns aligned.
            if (text == null) { return new string(' ', fixedWidth); }

            // Pads first, then cuts, so every result is exactly fixedWidth characters long. "Head"
            // at width 4 stays "Head". int.MaxValue has ten digits, so at width 10 it fills the
            // cell exactly. A name longer than the width is cut to its first fixedWidth
            // characters. A negative width makes PadRight throw, but callers here pass only
            // positive constants.
            return text.PadRight(fixedWidth, ' ').Substring(0, fixedWidth);
        }

        /// <summary>
        /// Prints the list in the order given, without sorting by priority. An empty list returns
        /// only the three header lines, and a null list throws when the loop reads it. Works on any
        /// Rule list, not only the one CreateMatchingrules builds.
        /// </summary>
        public static string GetHumanreadableOverviewOfRules(List<Rule> rules)
        {

            // The header labels are spaced by hand to line up with the FixedWidth cells built
            // below. For example, the first separator sits after eleven characters in both the
            // header and each row. If a cell width changes, this header has to be edited to match.
            string overview =   $"---------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------" +
                                $"\n" +
                                $"PRIORITY   |       MEETING TYPE       |            RULE TYPE             |           RULE UNIQUE ID             |                           DESCRIPTION" +
                                $"\n" +
                                $"---------------------------------------------------------------------------------------------------------------------------------------------------------------------------------------" +
                                $"\n";

            // Uses string concatenation, so each added row copies all the text built so far.
            foreach (var rule in rules)
            {
                // Each row shows the priority padded to 10, the meeting type padded to 17, the
                // content type in parentheses cut to 4 (Head, Body and Both all fit), the rule
                // enum padded to 32, and the Guid in its default 36-character form. The
                // description comes last and is not cut. A null description prints as nothing.
                overview += $"{FixedWidth(rule.Priority.ToString(), 10)} | {FixedWidth(rule.Basicmeetingtype.ToString(), 17)} ({FixedWidth(rule.Contenttype.ToString(), 4)}) | {FixedWidth(rule.Matchingruletype.ToString(), 32)} | {rule.UniqueId} | {rule.Description}{Environment.NewLine}";
            }

            // Returns the header plus one line per rule. The last row ends with a line break.
            return overview;
        }    

        //---- EXPRESSIONS ----
        private static readonly string _domainCharacters = @"[a-z0-9-_~#',%=*;:@\.\+\*]";
        /// <summary>
        /// Character classes for the Skype URL pattern. The domain class on the line above allows
        /// lowercase letters, digits and some punctuation but no slash, so each use matches exactly
        /// one host or path segment. This class adds uppercase letters, the slash and the question
        /// mark, so the tail can run across the rest of the path and the query string.
        /// </summary>
        private static readonly string _urlCharacters = @"[a-zA-Z0-9-~#',%=*;:@\.\+\*/_?]";
        /// <summary>
        /// The result needs the scheme, a segment, a slash, a segment, a slash, then at least one
        /// URL character. A link with a host and only one path step fails; one with a host, a
        /// directory and anything after it matches. C# runs static initializers in textual order,
        /// so this field must stay below the two classes it joins; above them it would see nulls
        /// and produce a shorter pattern.
        /// </summary>
        private static readonly string _expressionAnyUrl = @"https:\/\/" + _domainCharacters + "+/" + _domainCharacters + "+/" + _urlCharacters + "+";
        
        /// <summary>
        /// Used as the regex pattern of the token-only rule. Its text has no regex special
        /// characters outside a class, so it matches literally.
        /// </summary>
        private static readonly string _startOfDorviliaHybridToken = @"--=BEGIN SYNERGY HYBRID TOKEN=--";



        /// <summary>
        /// A public static field, not readonly, so any code can replace this instance or change its
        /// members. The join list reads the field each time it is built. Category
        /// InternalJoinRules, no regex and no handler; at priority 1000000 it is the
        /// lowest-numbered of the seven.
        /// </summary>
        public static Rule FakeOneTimeVmrRule = new Rule(uniqueId: new Guid("044b9bf2-d981-4755-84af-331d089c1bff"),
                                            categoryEnum: MatchingrulecategoryEnum.InternalJoinRules,
                                            priority: 1000000,
                                            ruleEnum: MatchingruleEnum.Join_Internal,
                                            basicmeetingtype: BasicmeetingtypeEnum.OneTimeVMR,
                                            description: "NOT USED BY RULES ENGINE, used by JOIN for inserting entry points when assigning uri from vmr pool.",
                                            regexes: null,
                                            dataType: Rule.DatatypeEnum.Url,
                                            replacement:null,
                                            appliesTo: RuleappliestoEnum.All_invitations,
                                            preferMetadataMatch: false,
                                            contenttype: Rule.ContentTypeEnum.Both,
                                            complexRule: null,
                                            dependencynames: null,
                                            description2: null);

        /// <summary>
        /// Same shape as the one-time join rule, for PreProvisionedVMR, at priority 1000001. Like
        /// all seven join rules, description2 is null.
        /// </summary>
        public static Rule FakePreProvisionedVmrRule = new Rule(uniqueId: new Guid("7ddf91fc-ea30-4ea8-ace8-ce582125d9b6"),
                                            categoryEnum: MatchingrulecategoryEnum.InternalJoinRules,
                                            priority: 1000001,
                                            ruleEnum: MatchingruleEnum.Join_Internal,
                                            basicmeetingtype: BasicmeetingtypeEnum.PreProvisionedVMR,
                                            description: "NOT USED BY RULES ENGINE, used by JOIN for inserting entry points when assigning uri from vmr pool.",
                                            regexes: null,
                                            dataType: Rule.DatatypeEnum.Url,
                                            replacement:null,
                                            appliesTo: RuleappliestoEnum.All_invitations,
                                            preferMetadataMatch: false,
                                            contenttype: Rule.ContentTypeEnum.Both,
                                            complexRule: null,
                                            dependencynames: null,
                                            description2: null);


        /// <summary>
        /// Migration counterpart of the one-time VMR join rule. It differs only in id, priority
        /// 1000002 and description.
        /// </summary>
        public static Rule MigrationOneTimeVmrRule = new Rule(uniqueId: new Guid("e355d818-75f4-4478-b4aa-a21fa0249b46"),
                                            categoryEnum: MatchingrulecategoryEnum.InternalJoinRules,
                                            priority: 1000002,
                                            ruleEnum: MatchingruleEnum.Join_Internal,
                                            basicmeetingtype: BasicmeetingtypeEnum.OneTimeVMR,
                                            description: "NOT USED BY RULES ENGINE, used by JOIN for creating core meetings during data migration.",
                                            regexes: null,
                                            dataType: Rule.DatatypeEnum.Url,
                                            replacement:null,
                                            appliesTo: RuleappliestoEnum.All_invitations,
                                            preferMetadataMatch: false,
                                            contenttype: Rule.ContentTypeEnum.Both,
                                            complexRule: null,
                                            dependencynames: null,
                                            description2: null);


        /// <summary>
        /// Migration rule for PreProvisionedVMR at priority 1000003. Its meeting type matches the
        /// internal pre-provisioned VMR rule, but it has no handler.
        /// </summary>
        public static Rule MigrationPreProvisionedVmrRule = new Rule(uniqueId: new Guid("89549aa2-ac99-47d4-ba92-73dd927b3b61"),
                                            categoryEnum: MatchingrulecategoryEnum.InternalJoinRules,
                                            priority: 1000003,
                                            ruleEnum: MatchingruleEnum.Join_Internal,
                                            basicmeetingtype: BasicmeetingtypeEnum.PreProvisionedVMR,
                                            description: "NOT USED BY RULES ENGINE, used by JOIN for creating core meetings during data migration.",
                                            regexes: null,
                                            dataType: Rule.DatatypeEnum.Url,
                                            replacement:null,
                                            appliesTo: RuleappliestoEnum.All_invitations,
                                            preferMetadataMatch: false,
                                            contenttype: Rule.ContentTypeEnum.Both,
                                            complexRule: null,
                                            dependencynames: null,
                                            description2: null);


        /// <summary>
        /// Migration rule for MSTeams at priority 1000004. No regex or handler, so only its id,
        /// meeting type and priority tell it apart from the other migration rules.
        /// </summary>
        public static Rule MigrationTeamsRule = new Rule(uniqueId: new Guid("4011f2a2-a235-48f5-90ef-84d6416bffbe"),
                                            categoryEnum: MatchingrulecategoryEnum.InternalJoinRules,
                                            priority: 1000004,
                                            ruleEnum: MatchingruleEnum.Join_Internal,
                                            basicmeetingtype: BasicmeetingtypeEnum.MSTeams,
                                            description: "NOT USED BY RULES ENGINE, used by JOIN for creating core meetings during data migration.",
                                            regexes: null,
                                            dataType: Rule.DatatypeEnum.Url,
                                            replacement:null,         
                                            appliesTo: RuleappliestoEnum.All_invitations,
                                            preferMetadataMatch: false,
                                            contenttype: Rule.ContentTypeEnum.Both,
                                            complexRule: null,
                                            dependencynames: null,
                                            description2: null);


        /// <summary>
        /// Migration rule for MSSkype at priority 1000005. Same field values as the Teams migration
        /// rule apart from id, meeting type and priority.
        /// </summary>
        public static Rule MigrationSkypeRule = new Rule(uniqueId: new Guid("935fdeea-a844-4d93-ad80-150d74c95a81"),
                                            categoryEnum: MatchingrulecategoryEnum.InternalJoinRules,
                                            priority: 1000005,
                                            ruleEnum: MatchingruleEnum.Join_Internal,
                                            basicmeetingtype: BasicmeetingtypeEnum.MSSkype,
                                            description: "NOT USED BY RULES ENGINE, used by JOIN for creating core meetings during data migration.",
                                            regexes: null,
                                            dataType: Rule.DatatypeEnum.Url,
                                            replacement:null,                                         
                                            appliesTo: RuleappliestoEnum.All_invitations,
                                            preferMetadataMatch: false,
                                            contenttype: Rule.ContentTypeEnum.Both,
                                            complexRule: null,
                                            dependencynames: null,
                                            description2: null);


        /// <summary>
        /// Migration rule at priority 1000006, the highest number in the class. StaticVMR appears
        /// only here; none of the internal rules uses that meeting type.
        /// </summary>
        public static Rule MigrationStaticVmrRule = new Rule(uniqueId: new Guid("8ca9fbae-0842-49cb-9e73-3bd69e5feb5d"),
                                            categoryEnum: MatchingrulecategoryEnum.InternalJoinRules,
                                            priority: 1000006,
                                            ruleEnum: MatchingruleEnum.Join_Internal,
                                            basicmeetingtype: BasicmeetingtypeEnum.StaticVMR,
                                            description: "NOT USED BY RULES ENGINE, used by JOIN for creating core meetings during data migration.",
                                            regexes: null,
                                            dataType: Rule.DatatypeEnum.Url,
                                            replacement: null,
                                            appliesTo: RuleappliestoEnum.All_invitations,
                                            preferMetadataMatch: false, 
                                            contenttype: Rule.ContentTypeEnum.Both,
                                            complexRule: null,
                                            dependencynames: null,
                                            description2: null);
        

    }
}
