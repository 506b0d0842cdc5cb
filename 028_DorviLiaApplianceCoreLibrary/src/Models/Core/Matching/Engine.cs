/*
 * Matches an appointment's body and headers against a prioritized rule list to find video-meeting
 * details, and returns a sorted MatchingResult. Rules come from InternalrulesHelper at
 * construction, and customer rules can be merged in later. Match_fromSinglecontent is the central
 * path. It can seed a prematched result, then checks the VmrRules, InternalSynergyRules and
 * CustomerRules categories in that order. After that it removes duplicates, lets each result's
 * complex-rules handler extract more data, and sorts. Each category adds at most one result, and
 * the hang detector is told when each run starts and when it completes normally.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching
{
    /// <summary>
    /// Each instance keeps one rule list, and MatchingRules hands it out by reference. Customer
    /// rules are added to that same list, so every later match run on the instance sees the
    /// additions.
    /// </summary>
    public class Engine : IMatchingEngine
    {
        private readonly ILogger<Engine> _logger;
        /// <summary>
        /// Passed to every MatchingresultItem this engine creates, including those built inside
        /// Rule.TryMatchWithRule.
        /// </summary>
        private readonly ILogger<MatchingresultItem> _matchingresultLogger;
        /// <summary>
        /// Gets MatchingStarted and MatchingDone around each Match_fromSinglecontent call, and is
        /// started or stopped through StartHangDetection and StopHangDetection.
        /// </summary>
        private readonly EngineHangDetector _hangDetector;
        
        /// <summary>
        /// When true, the debug dump of each result is skipped even with debug logging on; only
        /// GetQuickConnectEngine sets it.
        /// </summary>
        private bool _quietMode;
        /// <summary>
        /// The live rule list. It is not copied on read, so callers of MatchingRules can change
        /// what this engine matches with.
        /// </summary>
        private List<Rule> _matchingrules;
        
        /// <summary>
        /// Builds the full internal rule set and leaves quiet mode off.
        /// </summary>
        public Engine(ILoggerFactory loggerFactory) : this(InternalrulesHelper.CreateMatchingrules(loggerFactory), loggerFactory)
        {
        }

        /// <summary>
        /// All loggers come from the one factory, and the rule list is stored as given, without
        /// copying or filtering.
        /// </summary>
        private Engine(List<Rule> rules, ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<Engine>();
            _matchingresultLogger = loggerFactory.CreateLogger<MatchingresultItem>();
            _hangDetector = new EngineHangDetector(loggerFactory.CreateLogger<EngineHangDetector>());
            _matchingrules = rules;
        }

        /// <summary>
        /// Uses the full internal rule set like the public constructor, but with the per-run debug
        /// dump turned off.
        /// </summary>
        public static Engine GetQuickConnectEngine(ILoggerFactory loggerFactory)
        {
            var engine = new Engine(loggerFactory);
            engine._quietMode = true;
            return engine;
        }

        public static Engine GetJoinbyidturboEngine(ILoggerFactory loggerFactory)
        {
            // Keeps only rules whose meeting type is FaceTime, GoogleMeet, MSTeams,
            // MSTeamsPersonal or Zoom. Rules of every other type, such as RegEx or CiscoWebex, are
            // dropped. Where keeps the surviving rules in their original order.
            var rules = InternalrulesHelper.CreateMatchingrules(loggerFactory)
                                           .Where(r => r.Basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.FaceTime ||
                                                       r.Basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.GoogleMeet ||
                                                       r.Basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.MSTeams ||
                                                       r.Basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.MSTeamsPersonal ||
                                                       r.Basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.Zoom)
                                           .ToList();
            // Quiet mode stays off for this engine.
            return new Engine(rules, loggerFactory);
        }
        
        /// <summary>
        /// Both values are passed on unchanged, so null leaves the interval and threshold to the
        /// detector.
        /// </summary>
        public void StartHangDetection(
            TimeSpan? checkInterval = null,
            TimeSpan? hangThreshold = null)
            => _hangDetector.Start(checkInterval, hangThreshold);

        /// <summary>
        /// Stop the hang detection.
        /// </summary>
        public void StopHangDetection()
            => _hangDetector.Stop();

        #region "helpers"

        /// <summary>
        /// Returns true if there exists a unique basicmeetingtype for the given matchingruletype.
        /// </summary>
        public bool HasUniqueBasicmeetingtype(MatchingruleEnum ruletype)
        {
            // GetBasicmeetingtypeFromRule yields NOT_SET for any rule type it has no case for.
            var basicmeetingtype = GetBasicmeetingtypeFromRule(ruletype);

            // An unmapped rule type surfaces to the caller as an exception for NOT_SET or
            // UNKNOWN_VALUE, not as a false answer.
            if (basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.NOT_SET || basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.UNKNOWN_VALUE)
            {
                throw new Exception("There is a 'old matchingruleenum'-value that Alex has not considered. Call Alex and get him to fix the mapping of enums from 'old matchingruleenum' to 'basicmeetingtypeenum'.");
            }
            else if (basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.RegEx)
            {
                // The RegEx branch and the fall-through both return true, so every rule type that
                // maps to a meeting type reports true.
                return true;
            }

            return true;
        }

        /// <summary>
        /// Gets the basicmeetingtype from input rule.
        /// </summary>
        public Basicmeetingtype.BasicmeetingtypeEnum GetBasicmeetingtypeFromRule(MatchingruleEnum ruletype)
        {
            // Several rule types share one meeting type. For example, the three Teams rules
            // (headers, body and limited body) all map to MSTeams.
            switch (ruletype)
            {
                case MatchingruleEnum.BlueJeans_in_body:                            return Basicmeetingtype.BasicmeetingtypeEnum.BlueJeans;
                case MatchingruleEnum.Hangout_Meet:
                case MatchingruleEnum.GoogleHangoutMeet_fromEntrypoints:
                case MatchingruleEnum.GoogleHangoutMeet_fromApi:
                    return Basicmeetingtype.BasicmeetingtypeEnum.GoogleMeet;            
                case MatchingruleEnum.OneTimeVmr_uriPattern:                        return Basicmeetingtype.BasicmeetingtypeEnum.OneTimeVMR;
                case MatchingruleEnum.PreProvisionedVmr_uriPattern:                 return Basicmeetingtype.BasicmeetingtypeEnum.PreProvisionedVMR;          
                case MatchingruleEnum.Skype_URI_in_Headers:
                case MatchingruleEnum.Skype_URI_in_Body:
                case MatchingruleEnum.Skype_URI_in_Body_Limited:
                    return Basicmeetingtype.BasicmeetingtypeEnum.MSSkype;                  
                case MatchingruleEnum.Teams_URI_in_Headers:
                case MatchingruleEnum.Teams_URI_in_Body:
                case MatchingruleEnum.Teams_URI_in_Body_Limited:
                    return Basicmeetingtype.BasicmeetingtypeEnum.MSTeams;                  
                case MatchingruleEnum.Webex_in_header:
                case MatchingruleEnum.Webex_in_body:
                    return Basicmeetingtype.BasicmeetingtypeEnum.CiscoWebex;                
                case MatchingruleEnum.Zoom_in_header:
                case MatchingruleEnum.Zoom_in_body:
                    return Basicmeetingtype.BasicmeetingtypeEnum.Zoom;                
                case MatchingruleEnum.Chime_in_body:                                
                    return Basicmeetingtype.BasicmeetingtypeEnum.AmazonChime;           
                // Join_Internal is grouped with the generic regex rule and also maps to RegEx.
                case MatchingruleEnum.Regex_Rule:
                case MatchingruleEnum.Join_Internal:                                
                    return Basicmeetingtype.BasicmeetingtypeEnum.RegEx;         
                default:
                    {
                        // Unknown values are only logged at debug level. HasUniqueBasicmeetingtype
                        // is what turns the NOT_SET return into an exception.
                        _logger.JalviviaDebug($"Switch-statement is not designed to handle the {"BasicmeetingtypeEnum"}-value '{ruletype}'");
                        return Basicmeetingtype.BasicmeetingtypeEnum.NOT_SET;
                    }
            }
        }
        #endregion

        /// <summary>
        /// Merges customer rules into the live rule list. Null or empty input changes nothing, and
        /// rules whose meeting type is UNKNOWN_VALUE or NOT_SET are dropped before any comparison.
        /// </summary>
        public void Init_customerspecificrules(List<Rule> customerrules)
        {
            if(customerrules?.Count > 0)
            {
                // skal aldrig vise sig
                customerrules = customerrules.Where(r => r.Basicmeetingtype != Basicmeetingtype.BasicmeetingtypeEnum.UNKNOWN_VALUE && r.Basicmeetingtype != Basicmeetingtype.BasicmeetingtypeEnum.NOT_SET).ToList();

                // Pairs every customer rule with every existing rule and keeps the customer rules
                // whose checksum equals an existing one. For n customer rules and m existing rules
                // this is n×m checksum comparisons.
                var theSameCustomerrules = customerrules.SelectMany(rNew => MatchingRules, (rNew, rOld) => new { rNew, rOld })
                                                         .Where(a => a.rNew != null && a.rNew.GetUniqueChecksum() == a.rOld.GetUniqueChecksum()) // de har samme checksum
                                                         .Select(a => a.rNew);
                
                // Except removes the checksum duplicates and also collapses customer rules that
                // are equal to each other. Like the queries around it, this is deferred and is
                // evaluated against MatchingRules as it stands when enumerated.
                var customerrulesExcept = customerrules.Except(theSameCustomerrules);                                                                                    // fjern dem der har samme checksum

                // Of the remaining customer rules, picks those whose UniqueId already exists in
                // MatchingRules.
                var customRulesDuplicateIds = customerrulesExcept.SelectMany(rNew => MatchingRules, (rNew, rOld) => new { rNew, rOld })
                                                           .Where(a => a.rNew != null && a.rNew.UniqueId == a.rOld.UniqueId)                // få fat i dem der har samme unikke id
                                                           .Select(a => a.rNew);

                // Rules with neither a matching checksum nor a matching UniqueId; these are added
                // unchanged, keeping their own ids and categories.
                var customerrulesExcept2 = customerrulesExcept.Except(customRulesDuplicateIds);

                // Opdater de matchende kunderegler i MatchingRules.
                MatchingRules.AddRange(customerrulesExcept2);

                // Takes the rules of customerrulesExcept that are not in customerrulesExcept2.
                // Each is copied under a fresh Guid in the CustomerRules category, keeping every
                // other property and turning a null IgnoreUrlsContaining into an empty list. Both
                // sources are deferred, so they are enumerated here, after the first AddRange,
                // against a list that already holds the rules just added.
                var customerRulesNotInMatchingRules = customerrulesExcept.Except(customerrulesExcept2)
                                                      .Select(r => new Rule(Guid.NewGuid(),
                                                                            MatchingrulecategoryEnum.CustomerRules,
                                                                            r.Priority,
                                                                            r.Matchingruletype,
                                                                            r.Basicmeetingtype,
                                                                            r.Description,
                                                                            r.Regularexpressions,
                                                                            r.RegularexpressionsResulttype,
                                                                            r.RegexReplacevalue,
                                                                            r.AppliesTo,
                                                                            r.UseCustomLogic,
                                                                            r.Contenttype,
                                                                            r.ComplexrulesHandler,
                                                                            r.IgnoreUrlsContaining ?? new List<string>()));

                // Opdater listen af matchingrules med de kunderegler der skal tilføjes.
                MatchingRules.AddRange(customerRulesNotInMatchingRules);
            }
        }

        /// <summary>
        /// Returns the stored list itself, not a copy; if no list is stored, this is null.
        /// </summary>
        public List<Rule> MatchingRules => _matchingrules;

        /// <summary>
        /// Builds a new sorted list on each call, with lower Priority values first. OrderBy is
        /// stable, so rules with equal Priority keep their list order.
        /// </summary>
        public List<Rule> MatchingRules_orderedPriority => _matchingrules?.OrderBy(r => r.Priority).ToList();


        public Rule Matchingrule_getByRuleenum(MatchingruleEnum rule)
        {
            // Searches in list order, not priority order. When several rules share a rule type,
            // the one placed earliest wins, and null comes back when none matches.
            var rulesFromRuletype   = MatchingRules.Where(r => r.Matchingruletype == rule);
            var rule2use            = rulesFromRuletype.FirstOrDefault();

            return rule2use;
        }

        public Rule Matchingrule_getByUniqueid(string uniqueidAsString)
        {
            // The Guid is parsed inside the lambda, once per rule checked. A null or malformed
            // string throws there, but an empty rule list returns null without parsing anything.
            var rulesFromRuletype = MatchingRules.Where(r => r.UniqueId == new Guid(uniqueidAsString));
            var rule2use = rulesFromRuletype.FirstOrDefault();

            return rule2use;
        }

        public Rule Matchingrule_getByRulevalue(int? rule)
        {
            // A null argument makes .Value throw InvalidOperationException. Any int is cast, and a
            // value with no enum member simply finds no rule and gives null.
            var ruleenumValue = (MatchingruleEnum)rule.Value;

            return Matchingrule_getByRuleenum(ruleenumValue);
        }

        public MatchingresultItem MatchFromText(string text)
        {
            // Null, empty or whitespace-only text returns null without running the matcher or
            // notifying the hang detector.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Asks for at most one match per rule group and returns only the primary result, which
            // is null when nothing matched.
            var matchingRes = Match_fromSinglebody(text, CalendarOriginEnum.NOT_SET, maxOneMatchPrRulegroup: true);
            var match       = matchingRes?.MatchingResults_primary;

            return match;
        }

        public MatchingResult Match_fromSinglebody(string body, CalendarOriginEnum calendarorigin = CalendarOriginEnum.NOT_SET, bool maxOneMatchPrRulegroup = false)
        {
            // Only the body is set, so header rules, VMR pools and prematched data have nothing to
            // work on in this path.
            var matchinginput = new Matchinginput(calendarorigin, maxOneMatchPrRulegroup)
            {
                AppointmentBody = body
            };

            return Match_fromSinglecontent(matchinginput);
        }

        /// <summary>
        /// Runs one full matching pass. The prematched result is added first, so it is already in
        /// the list when ShouldRunMatchingrulesForCategory looks at it. Duplicates are removed
        /// before extraction, so handlers run only for the surviving results, and sorting comes
        /// last.
        /// </summary>
        public MatchingResult Match_fromSinglecontent(Matchinginput input)
        {
            // Paired with MatchingDone just before the return.
            _hangDetector.MatchingStarted(input);

            // Runs before any rule sees the body, so every rule, the VMR patterns included, works
            // on the rewritten text.
            if (input.AppointmentBody != null)
            {
                // Replaces all secure links in input.AppointmentBody
                UrlHelper.ReplaceAllSecurelinks(input, _logger);
            }


            // ** Prematching

            var result = new MatchingResult(input);

            if (input != null)
            {
                // Used only to look up the prematched rule. The category steps below take rules
                // straight from MatchingRules, and AddMatchesForCategory sorts them itself.
                var rules2use = MatchingRules_orderedPriority;

                // append the prematched match, if present
                if (input.Prematched != null && ( !string.IsNullOrWhiteSpace(input.Prematched.Video_Id_finished) ||
                                                  !string.IsNullOrWhiteSpace(input.Prematched.Video_URL_finished) ||
                                                  input.Prematched.IsMadeOnPurposeWithoutAnyPrematchedProperties
                                                 )
                   )
                {
                    // Compares against Guid.ToString(), which is the lowercase hyphenated form, so
                    // RuleUniqueId must be in exactly that format. If no rule has that id, the
                    // prematched data is dropped and no result is added.
                    var rule = rules2use.Where(r => r.UniqueId.ToString() == input.Prematched.RuleUniqueId).FirstOrDefault();
                    if (rule != null)
                    {
                        // Empty or whitespace prematched strings become null. The result is
                        // flagged as prematched, and ShouldRunMatchingrulesForCategory ignores
                        // flagged results when deciding whether a category runs.
                        result.Matchingresults.Add(new MatchingresultItem(  input.PrioritizeCustomerRules, rule, _matchingresultLogger, 
                                                                            input.AppointmentBody,
                                                                            string.IsNullOrWhiteSpace(input.Prematched.Video_URI_finished)      ? null : input.Prematched.Video_URI_finished,
                                                                            null,
                                                                            null,
                                                                            string.IsNullOrWhiteSpace(input.Prematched.Video_URL_finished)      ? null : input.Prematched.Video_URL_finished,
                                                                            string.IsNullOrWhiteSpace(input.Prematched.Video_Id_finished)       ? null : input.Prematched.Video_Id_finished,
                                                                            string.IsNullOrWhiteSpace(input.Prematched.Video_Password_finished) ? null : input.Prematched.Video_Password_finished,
                                                                            input.Prematched.PrematcheBy,                                       // Prematchedby
                                                                            true));                                                             // WasPrematched
                    }
                }

                // Run through the rule categories with fallthrough: run the next category if nothing was found in the last
                // ** Run through VmrRules
                if (ShouldRunMatchingrulesForCategory(MatchingrulecategoryEnum.VmrRules, result.Matchingresults))
                {
                    // The category's rules go in list order; AddMatchesForCategory returns at most
                    // one result for them.
                    var rulesInCategory = MatchingRules.Where(r => r.Ruletypecategory == MatchingrulecategoryEnum.VmrRules).ToList();
                    var matches         = AddMatchesForCategory(input, rulesInCategory);
                    result.Matchingresults.AddRange(matches);
                }

                // ** Run through InternalRules
                if (ShouldRunMatchingrulesForCategory(MatchingrulecategoryEnum.InternalSynergyRules, result.Matchingresults))
                {
                    var rulesInCategory = MatchingRules.Where(r => r.Ruletypecategory == MatchingrulecategoryEnum.InternalSynergyRules).ToList();
                    var matches         = AddMatchesForCategory(input, rulesInCategory);
                    result.Matchingresults.AddRange(matches);
                }

                // ** Run through CustomerRules
                if (ShouldRunMatchingrulesForCategory(MatchingrulecategoryEnum.CustomerRules, result.Matchingresults))
                {
                    var rulesInCategory = MatchingRules.Where(r => r.Ruletypecategory == MatchingrulecategoryEnum.CustomerRules).ToList();
                    var matches         = AddMatchesForCategory(input, rulesInCategory);
                    result.Matchingresults.AddRange(matches);
                }
            }

            // When set, MatchingResult collapses results that repeat a URL, URI or conference id,
            // before extraction runs.
            if(input.DoNotAddDuplicateResults)
            {
                result.Matchingresults_removeDuplicatesBy_urlUriVideoconferenceid();
            }

            foreach (var match in result.Matchingresults)
            {
                // Runs for prematched results too, so a handler may add data to them as well.
                ExtractMoreData_withComplesrulesIfAny(match, input);
            }
            
            result.SortMatchingresults();

            // Vis resultatet i log
            if(_logger.IsEnabled(LogLevel.Debug) && !_quietMode)
            {
                // The debug text is built only when debug logging is enabled and the engine is not
                // quiet; null text is logged as empty.
                _logger.JalviviaDebug(result.MatchingResultsAsDebugtest ?? "");
            }
            
            _hangDetector.MatchingDone();
            return result;
        }

        /// <summary>
        /// Returns true when there are no results yet. Otherwise it returns true only if no
        /// non-prematched result already carries this category. Example: after VmrRules yields one
        /// VmrRules result, the check for InternalSynergyRules finds no InternalSynergyRules result
        /// and returns true. A prematched CustomerRules result alone does not stop CustomerRules
        /// from running.
        /// </summary>
        private bool ShouldRunMatchingrulesForCategory(MatchingrulecategoryEnum ruleCategory, List<MatchingresultItem> matchesSoFar)
        {
            return   matchesSoFar.Count < 1       ? true
                   : !matchesSoFar.Any(m => (   m.Ruletypecategory == ruleCategory && !m.WasPrematched));
        }

        /// <summary>
        /// Tries each rule in ascending Priority and stops at the first rule that produced
        /// anything, returning only that rule's first result. An empty list means no rule matched
        /// or none was given.
        /// </summary>
        private List<MatchingresultItem> AddMatchesForCategory(Matchinginput input, List<Rule> rules2use)
        {
            var matches = new List<MatchingresultItem>();

            if (rules2use?.Count > 0)
            {
                foreach (var rule in rules2use.OrderBy(r => r.Priority))
                {
                    switch (rule.Matchingruletype)
                    {
                        // VMR rules ignore Contenttype and match only the pools carried on the
                        // input.
                        case MatchingruleEnum.OneTimeVmr_uriPattern:            { matches.AddRange(Match_OneTimeVmr(rule, input)); break; }
                        case MatchingruleEnum.PreProvisionedVmr_uriPattern:     { matches.AddRange(Match_PreprovisionedVmr(rule, input)); break; }
                        default:
                            {
                                // A Contenttype other than Head, Body or Both adds nothing for
                                // that rule.
                                switch (rule.Contenttype)
                                {
                                    case Rule.ContentTypeEnum.Head:             { TryMatchHeadersWithRuleAndAdd(input.PrioritizeCustomerRules, rule, input.Headers, matches);
                                                                                  break; 
                                                                                }

                                    case Rule.ContentTypeEnum.Body:             { TryMatchBodyWithRuleAndAdd(input.PrioritizeCustomerRules, rule, input.AppointmentBody, matches);
                                                                                  break; 
                                                                                }

                                    case Rule.ContentTypeEnum.Both:             { // first match headers
                                                                                  // Headers are tried before the body, so a header hit
                                                                                  // is the one kept by the first-result cut below.
                                                                                  TryMatchHeadersWithRuleAndAdd(input.PrioritizeCustomerRules, rule, input.Headers, matches);

                                                                                  // then body
                                                                                  TryMatchBodyWithRuleAndAdd(input.PrioritizeCustomerRules, rule, input.AppointmentBody, matches);
                                                                                  
                                                                                  break; 
                                                                                }
                                }

                                break;
                            }
                    }

                    // only add one match by rule category
                    if (matches.Count > 0)
                    {
                        // Any further results from the same rule are discarded here.
                        return new List<MatchingresultItem>() { matches.First() };
                    }
                }
            }

            return matches;
        }


        /// <summary>
        /// Runs the match's own handler, if it has one, to pull more data from the input into the
        /// match.
        /// </summary>
        private void ExtractMoreData_withComplesrulesIfAny(MatchingresultItem match, Matchinginput input)
        {
            if (match.ComplexrulesHandler != null)
            {
                if (match != null && input != null)
                {
                    match.ComplexrulesHandler.ExtractData(match, input);
                }
            }
        }


        private void TryMatchHeadersWithRuleAndAdd(bool customerrulesArePrioritized, Rule rule, Dictionary<string, string> headers, List<MatchingresultItem> matches)
        {
            if(headers?.Count > 0)
            {
                // Entries with a null key or value are skipped. Each remaining header value is
                // matched on its own, with its key passed along.
                var headers2find = headers.Where(h => h.Key != null && h.Value != null).ToList();

                foreach (var kvp in headers2find)
                {
                    var matchesFromTryMatch = rule.TryMatchWithRule(customerrulesArePrioritized, kvp.Value, _matchingresultLogger, key: kvp.Key);
                    // Every result from every header is kept; the cut to one result happens in
                    // AddMatchesForCategory.
                    matches.AddRange(matchesFromTryMatch);
                }
            }
        }

        private void TryMatchBodyWithRuleAndAdd(bool customerrulesArePrioritized, Rule rule, string body, List<MatchingresultItem> existingMatches)
        {
            // A null body means no body attempt, but an empty string is still tried.
            if(rule != null && body != null)
            {
                existingMatches.AddRange(rule.TryMatchWithRule(customerrulesArePrioritized, body, _matchingresultLogger));
            }
        }

        /// <summary>
        /// Looks for prefix-plus-digits at domain for each one-time VMR pool, keeping a hit only if
        /// the pool accepts its numeric id. Returns the first result of the first pool that yields
        /// one.
        /// </summary>
        private List<MatchingresultItem> Match_OneTimeVmr(Rule rule, Matchinginput content)
        {
            var matches = new List<MatchingresultItem>();

            if (rule != null)
            {
                if(content?.AppointmentBody != null)
                {
                    if(content?.OnetimeVmrPools?.Count > 0)
                    {
                        // Pattern is: [Pool-userprefix][ID]@[Domain]
                        foreach (var pool in content.OnetimeVmrPools.Where(p => !string.IsNullOrEmpty(p.Domain)))
                        {
                            // Prefix and domain are escaped, so dots and other regex
                            // metacharacters match literally. A null prefix becomes empty, so only
                            // digits precede the @. Example: with prefix "vmr", text "vmr4711@"
                            // followed by the pool domain captures "4711".
                            var pattern = $@"{Regex.Escape(pool.Prefix ?? "")}(\d+)@{Regex.Escape(pool.Domain)}";

                            // Pools with no occurrence in the body skip building the match list.
                            if (Regex.IsMatch(content.AppointmentBody, pattern, RegexOptions.IgnoreCase))
                            {
                                // Each captured id passes through Convert.ToInt64 before the pool
                                // check, and a digit run too long for a long throws
                                // OverflowException. Case-insensitive matching applies to the
                                // prefix and the domain alike.
                                var newmatches = Regex.Matches(content.AppointmentBody, pattern, RegexOptions.IgnoreCase)
                                                      .Cast<Match>()
                                                      .Where(r => r.Success && pool.PoolContainsNumericId(Convert.ToInt64(r.Groups[1].Value)))
                                                      .Select(r => new  MatchingresultItem( content?.PrioritizeCustomerRules ?? false,
                                                                                            rule,
                                                                                            _matchingresultLogger,
                                                                                            content.AppointmentBody,
                                                                                            r.Groups[0].Value,                          //uri
                                                                                            null,                                       // headerName
                                                                                            null,                                       // uri is not from a specific headername. It is found in body !
                                                                                            null,                                       // url
                                                                                            null,                                       // videoConferenceId
                                                                                            null,                                       // videoConferencePassword
                                                                                            $"OneTimeVmr({pool.Domain ?? "null"}/{pool.Prefix ?? "null"})",
                                                                                            false))                                     // WasPrematched
                                                       .ToList();

                                matches.AddRange(newmatches);
                            }

                            // Checked after each pool, so later pools are not tried once one has a
                            // match. The result kept is the earliest accepted URI in the body.
                            if (matches.Count > 0)
                            {
                                return new List<MatchingresultItem>() { matches.First() };
                            }
                        }
                    }

                }
            }
            
            return matches;
        }

        /// <summary>
        /// Collects the address-like tokens in the body once, then asks each pool in order whether
        /// it contains a token. Returns the first accepted token of the first pool that accepts
        /// any.
        /// </summary>
        private List<MatchingresultItem> Match_PreprovisionedVmr(Rule rule, Matchinginput content)
        {
            var matches = new List<MatchingresultItem>();

            if (rule != null)
            {
                if(content?.AppointmentBody != null)
                {
                    if(content?.PreprovisionedVmrPools?.Count > 0)
                    {
                        var pattern         = "[a-z0-9-_\\.]";
                        // Matches a run of characters from the class, an @, and another run,
                        // case-insensitively; for example, "room1@host" in the body is one token.
                        var patternurl      = $@"{pattern}+@{pattern}+";

                        var addressesinBody = Regex.Matches(content.AppointmentBody, patternurl, RegexOptions.IgnoreCase)
                                                   .Cast<Match>();

                        // Without any token in the body, no pool is asked.
                        if (addressesinBody.Any())
                        {
                            foreach (var pool in content.PreprovisionedVmrPools)
                            {
                                var newmatches = addressesinBody.Where(uri => pool.PoolContainsUri(uri.Value))
                                                                .Select(uri =>  new MatchingresultItem( content.PrioritizeCustomerRules,
                                                                                                        rule,
                                                                                                        _matchingresultLogger,
                                                                                                        content.AppointmentBody,
                                                                                                        uri.Value,                      // uri_inBody
                                                                                                        null,                           // headerName
                                                                                                        null,                           // uri is not from a specific headername. It is found in body !
                                                                                                        null,                           // url
                                                                                                        null,                           // videoConference_id
                                                                                                        null,                           // videoconferencepassword
                                                                                                        "PreprovisionedVmr",
                                                                                                        false))  // WasPrematched
                                                                .ToList();
                                matches.AddRange(newmatches);

                                // Pool order decides the winner, and the result is the first body
                                // token that pool accepts.
                                if (matches.Count > 0)
                                {
                                    return new List<MatchingresultItem>() { matches.First() };
                                }
                            }
                        }
                    }
                }
            }

            return matches;
        }


    }
}
