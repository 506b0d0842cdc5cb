/*
 * Defines two pool kinds. One owns an inclusive numeric range of URIs shaped as prefix, digits, @
 * and domain. The other lists fixed pre-provisioned VMRs and checks membership against that list.
 */
using static DorviLia.Appliance.Core.Library.Models.Core.Matching.Matchinginput;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorviLia.SMS.Library.Models
{
    public class OneTimeVMRPool : VMRPool, IVmrPoolInterface
    {
        public long RangeStart { get; set; }
        public long RangeEnd { get; set; }
        public string Prefix { get; set; }
        public string Domain { get; set; }

        public bool GenerateHostPins { get; set; }
        public bool GenerateGuestPins { get; set; }
        public bool ParticipantLabels { get; set; }

        public override bool PoolContainsNumericId(long numericUri)
        {
            // Inclusive at both ends: a range of 1000 to 1999 accepts 1000 and 1999 but not 2000.
            return numericUri >= RangeStart && numericUri <= RangeEnd;
        }

        public override bool PoolContainsUri(string uri)
        {
            // The pattern is unanchored and matched ignoring case. With prefix P and domain D,
            // "P1500@D" matches, and so does a longer string containing it.
            string pattern = $@"{Prefix}(\d+)@{Domain}";
            Match match = Regex.Match(uri, pattern, RegexOptions.IgnoreCase);

            if (match.Success)
            {
                // A digit run too long for Int64 makes Convert.ToInt64 throw an overflow
                // exception.
                long numbersAfterPrefix = Convert.ToInt64(match.Groups[1].Value);
                return PoolContainsNumericId(numbersAfterPrefix);
            }
            return false;
        }
    }

    public class PreProvisionedVMRPool : VMRPool
    {
        public List<VMRInfo> VMRs { get; set; } = new List<VMRInfo>();

        public override bool PoolContainsNumericId(long numericUri)
        {
            // The id is compared as its decimal string with each NumericUri, so a NumericUri with
            // leading zeros never matches.
            return VMRs.Any(x => x.NumericUri == numericUri.ToString());
        }

        public override bool PoolContainsUri(string uri)
        {
            // Exact match ignoring case, with no prefix or range parsing.
            return VMRs.Any(x => x.Uri.Equals(uri, StringComparison.OrdinalIgnoreCase));
        }
    }
}
