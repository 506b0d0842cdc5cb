/*
 * Describes a named rule with a unique id, a type, a priority, a matching value, a replace value
 * and a scope. Every JSON key is lowercase, such as "ruletype" and "matchingvalue".
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels
{
    public class MatchingRule
    {
        [JsonProperty("name")]
        [StringLength(2048)]
        public string Name { get; set; }
        [JsonProperty("uniqueId")]
        [StringLength(2048)]
        public string UniqueId { get; set; }
        /// <summary>
        /// Without a StringEnumConverter, Newtonsoft writes RuleType and AppliesTo as numbers.
        /// </summary>
        [JsonProperty("ruletype")]
        public MatchingRuleTypeEnum RuleType { get; set; }
        [JsonProperty("priority")]
        public int Priority { get; set; }
        [JsonProperty("matchingvalue")]
        [StringLength(2048)]
        public string MatchingValue { get; set; }
        [JsonProperty("replacevalue")]
        [StringLength(2048)]
        public string ReplaceValue { get; set; }
        [JsonProperty("appliesto")]
        public MatchingRuleAppliesToEnum AppliesTo { get; set; }
    }
}
