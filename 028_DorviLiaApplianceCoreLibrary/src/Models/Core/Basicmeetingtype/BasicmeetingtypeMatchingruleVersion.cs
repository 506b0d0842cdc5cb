using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using System;
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype
{
    /// <summary>
    /// Database version for the Matchingrules for Basicmeetingtype.
    ///
    /// Remember to bump <see cref="MatchingruleDataVersion.DataVersion"/> BEFORE making changes to
    /// this exportable version and before publishing it.
    /// Let's say the Basicmeetingtype-logic has NEW features added, then the script needs to update BeforeDataVersion
    /// accordingly to wipe the database-tables, for instance if we've changed that we will now only read the BodyHtml instead
    /// of the BodyHtml for SIP-matching, then those MatchingresultItems have to be removed, so that they are re-analysed when
    /// the customer upgrades to the new layout.
    /// </summary>
    [DebuggerDisplay("{VersionId} - {Categorytype} - {Ruledata}")]
    public class BasicmeetingtypeMatchingruleVersion : CoreTableBaseclass
    {
        /// <summary>
        /// Nullable here, but Get_asRule rejects both null and Guid.Empty.
        /// </summary>
        public Guid? VersionId { get; set; }
        public int Priority { get; set; }
        public BasicmeetingtypeEnum Basicmeetingtype { get; set; }
        public MatchingrulecategoryEnum Categorytype { get; set; }

        /// <summary>
        /// Empty if this rule is part of internal rules.
        /// If a user has created rules exernally (through the Synergy UI), then Categorytype = Customerrules, and we use 
        /// this field to create a Rule (same structure as Basicmeetingtype-rules currently are saved as internally)
        /// when we need the rule for the matching-logic.
        /// </summary>
        public string Ruledata { get; set; }

        public BasicmeetingtypeMatchingruleVersion()
        {
            
        }

        /// <summary>
        /// The rule must not be null. An empty UniqueId gets a fresh Guid, so building twice from
        /// the same unsaved rule gives two different VersionIds.
        /// </summary>
        public BasicmeetingtypeMatchingruleVersion(Rule rule)
        {
            if (rule.UniqueId == Guid.Empty)
            {
                this.VersionId = Guid.NewGuid();
            }
            else
            {
                this.VersionId = rule.UniqueId;
            }

            this.Priority = rule.Priority;
            this.Basicmeetingtype = rule.Basicmeetingtype;
            this.Categorytype = rule.Ruletypecategory;
            // Only customer rules keep their JSON. Internal rules leave Ruledata null, and
            // Get_asRule cannot rebuild them.
            if (this.Categorytype == MatchingrulecategoryEnum.CustomerRules)
            {
                // The serialized rule keeps its own UniqueId. When that was Guid.Empty, the JSON
                // still holds Guid.Empty while VersionId holds the generated Guid.
                this.Ruledata = JsonConvert.SerializeObject(rule);
            }
        }

        /// <summary>
        /// Basicmeetingtype-rules for customers are saved to an eternal system that we cannot establish schema in - they are only 'strings'.
        /// <br />
        /// In order to handle customer rules the same way as internal rules, we need to deserialize the Ruledata into a Rule-object.
        /// </summary>
        /// <param name="rv"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static Rule Get_asRule(BasicmeetingtypeMatchingruleVersion rv)
        {
            // The checks run in order: a null object, a missing VersionId, Guid.Empty, then the
            // category.
            if (rv == null)
            {
                throw new Exception("Can't create rule from BasicmeetingtypeMatchingruleVersion, it was null.");
            }

            if (!rv.VersionId.HasValue)
            {
                throw new Exception("Can't create rule from BasicmeetingtypeMatchingruleVersion, VersionId was null.");
            }
            
            if (rv.VersionId.Value == Guid.Empty)
            {
                throw new Exception("Can't create rule from BasicmeetingtypeMatchingruleVersion, VersionId was Guid.Empty.");
            }

            if (rv.Categorytype == MatchingrulecategoryEnum.CustomerRules)
            {
                if (!string.IsNullOrEmpty(rv.Ruledata))
                {
                    // Newtonsoft returns null for the JSON text "null", so a non-empty Ruledata
                    // can still produce a null rule.
                    return JsonConvert.DeserializeObject<Rule>(rv.Ruledata);
                }

                throw new Exception($"Could not cast external rule to {nameof(Rule)} from {nameof(BasicmeetingtypeMatchingruleVersion)}, since Ruledata was empty/null. VersionId={rv.VersionId}");
            }
            else
            {
                // Every non-customer category ends here, so callers must only pass customer rules.
                throw new Exception($"Internal rules can not be cast to Rule from {nameof(BasicmeetingtypeMatchingruleVersion)}.");
            }
        }
    }
}
