/*
 * Represents a meeting's entry point record: the join URLs, ids, passwords, token URI and meeting
 * type, plus extra data held as a JSON string. It can be built from a matching result or a rule,
 * or left empty for loading. Equality uses only Meeting_AutoId, while IsIdentical compares most
 * content fields.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Models.Core
{
    [System.Diagnostics.DebuggerDisplay("{VideoConferenceId} - {VideoConferenceUri} # {MeetingId} - {MeetingUrl}")]
    public class MeetingEntrypoint : CoreTableBaseclass, IEquatable<MeetingEntrypoint>
    {
        /// <summary>
        /// This constructor is used when the loading occurs from the databaase. When loading from the database the properties are populated in a seperate assignment.
        /// </summary>
        public MeetingEntrypoint()
        {
        }

        /// <summary>
        /// A null match leaves every property at its default. If match.AdditionalData is null,
        /// Json.NET stores the text "null", which later deserializes to null, so lookups then
        /// return null.
        /// </summary>
        public MeetingEntrypoint(MatchingresultItem match)
        {
            if (match != null)
            {
                this.RuleUniqueId = match.UniqueId;
                this.Basicmeetingtype = match.Basicmeetingtype;
                this.MeetingUrl = match.MeetingUrl;
                this.MeetingId = match.MeetingId;
                this.MeetingPassword = match.MeetingPassword;
                this.VideoConferenceUri = match.VideoconferenceUri;
                this.VideoConferenceId = match.VideoConferenceId;
                this.VideoConferencePassword = match.VideoConferencePassword;
                this.DorviliatokenUri = match.DorviliatokenUri;
                this.AdditionalData = JsonConvert.SerializeObject(match.AdditionalData);
            }
        }

        /// <summary>
        /// Only the rule id and meeting type are taken from the rule, and every entry point field
        /// stays null.
        /// </summary>
        public MeetingEntrypoint(Rule rule)
        {
            if (rule != null)
            {
                this.RuleUniqueId = rule.UniqueId;
                this.Basicmeetingtype = rule.Basicmeetingtype;
            }
        }

        public Guid Meeting_AutoId { get; set; }

        public Guid RuleUniqueId { get; private set; }

        public string AdditionalData { get; set; }
        /// <summary>
        /// Cache of the parsed AdditionalData, filled on first lookup.
        /// </summary>
        private Dictionary<string, string> _additionalDataDict;

        /// <summary>
        /// Parses the JSON once and reuses the dictionary, so changing AdditionalData after the
        /// first lookup has no effect on later results. Keys are case-sensitive, and a missing key
        /// or empty data gives null.
        /// </summary>
        public string GetAdditionalDataValue(string key)
        {
            if (_additionalDataDict == null && !string.IsNullOrEmpty(AdditionalData))
            {
                _additionalDataDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(AdditionalData);
            }

            if (_additionalDataDict == null || !_additionalDataDict.ContainsKey(key))
            {
                return null;
            }

            return _additionalDataDict[key];
        }

        public string MeetingUrl { get; set; }

        public string MeetingId { get; set; }

        public string MeetingPassword { get; set; }

        public string VideoConferenceUri { get; set; }

        public string VideoConferenceId { get; set; }

        public string VideoConferencePassword { get; set; }

        public string DorviliatokenUri { get; set; }

        public Basicmeetingtype.BasicmeetingtypeEnum Basicmeetingtype { get; set; }

        /// <summary>
        /// Two entry points of the same meeting are equal even when their URLs or ids differ.
        /// </summary>
        public bool Equals(MeetingEntrypoint other)
        {
            if (other == null)
            {
                return false;
            }

            return this.Meeting_AutoId == other.Meeting_AutoId;
        }

        public override bool Equals(object obj) => this.Equals(obj as MeetingEntrypoint);

        public override int GetHashCode() => (int)Meeting_AutoId.GetHashCode();

        /// <summary>
        /// DorviliatokenUri, AdditionalData and RuleUniqueId are not compared, and other must not
        /// be null.
        /// </summary>
        public bool IsIdentical(MeetingEntrypoint other)
        {
            return Meeting_AutoId == other.Meeting_AutoId &&
                   MeetingUrl == other.MeetingUrl &&
                   MeetingId == other.MeetingId &&
                   MeetingPassword == other.MeetingPassword &&
                   VideoConferenceUri == other.VideoConferenceUri &&
                   VideoConferenceId == other.VideoConferenceId &&
                   VideoConferencePassword == other.VideoConferencePassword &&
                   Basicmeetingtype == other.Basicmeetingtype;
        }

        /// <summary>
        /// Key names that can be passed to GetAdditionalDataValue.
        /// </summary>
        public class AdditionalDataKeys
        {
            public const string SkypeGRUU = "SkypeGRUU";

            public const string SkypeMeetingId = "SkypeMeetingId";

            public const string SkypeOrganizerId = "SkypeOrganizerId";
        }
    }
}
