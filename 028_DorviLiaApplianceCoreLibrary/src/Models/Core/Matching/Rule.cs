/*
 * Describes one matching rule and applies it to appointment text. A rule holds an ordered list of
 * regexes: TryMatchWithRule runs the first over the content and each further one over the text of
 * the previous regex's matches. It then drops final matches that contain ignored text and turns
 * only the first survivor into a single MatchingresultItem shaped by RegularexpressionsResulttype.
 * An optional replacement pattern rewrites that match before it is stored. GetUniqueChecksum
 * serializes a subset of the fields to JSON, and the copy constructor duplicates a rule,
 * optionally under another id.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;
using DorviLia.Core.Library.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching
{
    [System.Diagnostics.DebuggerDisplay("Pri:{Priority}, Type: {Matchingruletype}, Category: {Ruletypecategory} Meetingtype: {Basicmeetingtype}")]
    public class Rule
    {
        public Rule()
        {
        }

        /// <summary>
        /// Several parameters land in differently named properties: description2 becomes Name,
        /// preferMetadataMatch becomes UseCustomLogic, and dependencynames becomes
        /// IgnoreUrlsContaining, which is set to an empty list when null.
        /// </summary>
        public Rule(Guid uniqueId
            , MatchingrulecategoryEnum categoryEnum
            , int priority = int.MaxValue
            , MatchingruleEnum ruleEnum = MatchingruleEnum.Regex_Rule
            , BasicmeetingtypeEnum basicmeetingtype = BasicmeetingtypeEnum.NOT_SET
            , string? description = null
            , List<RuleRegexdata>? regexes = null
            , DatatypeEnum dataType = DatatypeEnum.Url
            , string? replacement = null
            , RuleappliestoEnum appliesTo = RuleappliestoEnum.All_invitations
            , bool preferMetadataMatch = false
            , ContentTypeEnum contenttype = ContentTypeEnum.Both
            , IComplexrule? complexRule = null
            , List<string>? dependencynames = null
            , string? description2 = null
            )
        {
            if (uniqueId == Guid.Empty)
            {
                uniqueId = new Guid(); //This will always be not set / "empty"
            }
            this.AppliesTo = appliesTo;
            this.Basicmeetingtype = basicmeetingtype;
            this.Contenttype = contenttype;
            this.Matchingruletype = ruleEnum;
            this.Priority = priority;
            this.Name = description2;
            this.Description = description;
            this.Regularexpressions = regexes;
            this.RegularexpressionsResulttype = dataType;
            this.RegexReplacevalue = replacement;
            this.Ruletypecategory = categoryEnum;
            this.UniqueId = uniqueId;
            this.UseCustomLogic = preferMetadataMatch;
            this.ComplexrulesHandler = complexRule;
            this.IgnoreUrlsContaining = dependencynames ?? new();
        }

        /// <summary>
        /// Copies the rule's properties, but Regularexpressions and a non-null IgnoreUrlsContaining
        /// are assigned by reference, so the copy shares those lists with the source; the id comes
        /// from oversteeredUniqueid when one is given.
        /// </summary>
        public Rule(Rule rule, Guid? oversteeredUniqueid = null)
        {
            if (oversteeredUniqueid.HasValue)
            {
                this.UniqueId = oversteeredUniqueid.Value;
            }
            else
            {
                this.UniqueId = rule.UniqueId;
            }
            this.AppliesTo = rule.AppliesTo;
            this.Basicmeetingtype = rule.Basicmeetingtype;
            this.Contenttype = rule.Contenttype;
            this.Name = rule.Name;
            this.Description = rule.Description;
            this.Matchingruletype = rule.Matchingruletype;
            this.Priority = rule.Priority;
            this.Regularexpressions = rule.Regularexpressions;
            this.RegularexpressionsResulttype = rule.RegularexpressionsResulttype;
            this.RegexReplacevalue = rule.RegexReplacevalue;
            this.Ruletypecategory = rule.Ruletypecategory;
            this.UseCustomLogic = rule.UseCustomLogic;
            this.ComplexrulesHandler = rule.ComplexrulesHandler;
            this.IgnoreUrlsContaining = rule.IgnoreUrlsContaining ?? new();
        }
        public enum ContentTypeEnum
        {
            Body = 0,
            Head = 1,
            Both = 2,
        }

        public enum DatatypeEnum
        {
            Url = 0,
            Uri = 1,
            MeetingtypeOnly = 2,
            Innercontent = 3, //Used when we first regex away a subset/container, and then want to regex further into that group to find the final result.
        }

        [JsonProperty]
        public Guid UniqueId { get; private set; }

        /// <summary>
        /// A rule with an empty id never counts as internal; otherwise the id's default lowercase,
        /// hyphenated text must equal ruleid exactly, so an uppercase or brace-wrapped id string
        /// does not match.
        /// </summary>
        public bool IsInternalRule(string? ruleid)
        {
            if (this.UniqueId == Guid.Empty)
            {
                return false;
            }
            return this.UniqueId.ToString() == ruleid;
        }

        [JsonProperty]
        public string? Name { get; private set; }

        [JsonProperty]
        public MatchingruleEnum Matchingruletype { get; private set; }

        [JsonProperty]
        public BasicmeetingtypeEnum Basicmeetingtype { get; set; }

        [JsonProperty]
        public List<RuleRegexdata>? Regularexpressions { get; private set; }

        [JsonProperty]
        public List<string>? IgnoreUrlsContaining { get; set; }

        [JsonProperty]
        public DatatypeEnum RegularexpressionsResulttype { get; set; }

        public string? Description { get; private set; }

        [JsonProperty]
        public string? RegexReplacevalue { get; private set; }

        [JsonProperty]
        public int Priority { get; internal set; }

        [JsonProperty]
        public ContentTypeEnum Contenttype { get; private set; }

        [JsonProperty]
        public RuleappliestoEnum AppliesTo { get; private set; }

        [JsonProperty]
        public MatchingrulecategoryEnum Ruletypecategory { get; private set; }

        [JsonProperty]
        public bool UseCustomLogic { get; private set; }

        public bool isInternalMatchingRule => Ruletypecategory == MatchingrulecategoryEnum.InternalSynergyRules
                                                || Ruletypecategory == MatchingrulecategoryEnum.VmrRules
                                                || Ruletypecategory == MatchingrulecategoryEnum.InternalJoinRules;

        public IComplexrule? ComplexrulesHandler { get; set; }

        /// <summary>
        /// Returns the JSON text itself rather than a hash. UniqueId, Name, Description,
        /// RegexReplacevalue, IgnoreUrlsContaining and ComplexrulesHandler are left out, so two
        /// rules that differ only in those give the same string, while any change to a regex
        /// expression or its options changes it.
        /// </summary>
        public string GetUniqueChecksum()
        {
            var d = new
            {
                AppliesTo,
                Contenttype,
                Basicmeetingtype,
                Matchingruletype,
                Priority,
                Regularexpressions,
                RegularexpressionsResulttype,
                Ruletypecategory,
                UseCustomLogic,
            };
            return JsonConvert.SerializeObject(d);
        }

        /// <summary>
        /// One final-level regex hit, kept with the pattern that produced it and the text it was
        /// searched in, so TryMatchWithRule can rerun the replacement and report the inner content.
        /// </summary>
        private class MatchRule
        {
            public string? RegularExpressionUsed { get; set; }
            public Match? Match { get; set; }
            public string? SubContent { get; set; } //The subcontent that was regexed to get to the final rule.
        }

        /// <summary>
        /// Will take the content of the appointment and use the regular expressions of this rule to try and match it to this matching rule
        /// </summary>
        /// <returns>The matching results, empty if the rule could not be matched</returns>
        public List<MatchingresultItem> TryMatchWithRule(bool customerrulesArePrioritized, string content, ILogger<MatchingresultItem> logger, string? key = null)
        {
            // The list stays empty when the rule has no regexes or no final match survives the
            // ignore filter; at most one item is ever added.
            List<MatchingresultItem> results = new();

            // Guard: Ensure the rule actually contains something to check
            if (Regularexpressions?.Count > 0)
            {
                // Final matches keep the order in which they appear in the content; matches
                // containing any IgnoreUrlsContaining entry are removed, and the first one left is
                // the rule's result.
                var matchedRules = MatchRecursivlyIntoTheContent_multi(content, Regularexpressions, 0)
                .Where(cr => cr != null && cr.Match!.Success && ShouldIgnoreThisText(cr.Match.Value, IgnoreUrlsContaining) == false);

                // We've found our rule
                if (matchedRules.Count() > 0)
                {
                    var firstMatchedRule = matchedRules.First();

                    string? match = firstMatchedRule.Match!.Value;

                    // Account for regex replacement value
                    string? matchReplaced = null;
                    if (!string.IsNullOrWhiteSpace(RegexReplacevalue))
                    {
                        // Apply the regex replace using the regular expression that matched
                        matchReplaced = Regex.Replace(firstMatchedRule.Match.Value, firstMatchedRule.RegularExpressionUsed!, this.RegexReplacevalue.Replace("\\", "$"), RegexOptions.IgnoreCase);
                    }

                    // If the result is of type URL and we need to extract the URL
                    MatchingresultItem matchingresultItem = null!;
                    // Url passes the replaced and the raw match as separate arguments, Uri passes
                    // the replaced value or else the raw match, MeetingtypeOnly passes neither,
                    // and Innercontent passes the possibly replaced match as the inner content
                    // instead of the searched text; the matching context defaults to "body".
                    if (RegularexpressionsResulttype == DatatypeEnum.Url)
                    {
                        matchingresultItem = new MatchingresultItem(customerrulesArePrioritized, this, logger, content, matchReplaced, null, null, match, null, null, matchingContext: key ?? "body", innercontent: firstMatchedRule.SubContent);
                    }

                    if (RegularexpressionsResulttype == DatatypeEnum.Uri)
                    {
                        matchingresultItem = new MatchingresultItem(customerrulesArePrioritized, this, logger, content, matchReplaced ?? match, null, null, null, null, null, matchingContext: key ?? "body", innercontent: firstMatchedRule.SubContent);
                    }

                    if (RegularexpressionsResulttype == DatatypeEnum.MeetingtypeOnly)
                    {
                        matchingresultItem = new MatchingresultItem(customerrulesArePrioritized, this, logger, content, null, null, null, null, null, null, matchingContext: key ?? "body", innercontent: firstMatchedRule.SubContent);
                    }

                    if (RegularexpressionsResulttype == DatatypeEnum.Innercontent)
                    {
                        matchingresultItem = new MatchingresultItem(customerrulesArePrioritized, this, logger, content, null, null, null, null, null, null, matchingContext: key ?? "body", innercontent: matchReplaced ?? match);
                    }
                    results.Add(matchingresultItem);
                }
            }

            return results;
        }

        /// <summary>
        /// Will recursively go into matches, untill all the regexes been used. In other words, it will go into the subcontent of each match based pon the regexes.
        /// </summary>
        List<MatchRule> MatchRecursivlyIntoTheContent_multi(string content, List<RuleRegexdata> regexDatas, int indexCurrentRegex)
        {

            // Precondition: indexCurrentRegex is a valid index; the caller's non-empty check
            // ensures this for the first call, and the Count check below ensures it for each
            // recursive one.
            RuleRegexdata currentRegex = regexDatas[indexCurrentRegex];
            List<MatchRule> results = new();

            var matches = Regex.Matches(content, currentRegex.Expression, currentRegex.Options).Cast<Match>().Where(r => r.Success);

            // Each hit is either a final result, when this is the last regex, or the text the next
            // regex searches. For regexes [A, B], two A hits each searched by B yield all of their
            // B hits, each with SubContent set to the A hit it came from.
            foreach (var match in matches)
            {
                int indexNextRegex = indexCurrentRegex + 1;
                if (indexNextRegex >= regexDatas.Count)
                {
                    results.Add(new MatchRule() { Match = match, RegularExpressionUsed = currentRegex.Expression, SubContent = content });
                    continue;
                }
                results.AddRange(MatchRecursivlyIntoTheContent_multi(match.Value, regexDatas, indexNextRegex));
            }

            return results;
        }

        static bool ShouldIgnoreThisText(string text, List<string>? ignoreTextsContaining)
        {
            if (ignoreTextsContaining == null || ignoreTextsContaining.Count == 0)
            {
                return false;
            }
            return ignoreTextsContaining.Any(text.Contains);
        }
    }
}
