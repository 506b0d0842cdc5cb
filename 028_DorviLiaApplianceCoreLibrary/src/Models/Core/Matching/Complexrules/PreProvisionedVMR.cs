using System;

using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using System.Linq;
using System.Collections.Generic;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;



namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules
{
    /// <summary>
    /// PVMR = Pre-Provisioned Virtual Meeting Room
    /// </summary>
    public class PreProvisionedVMR : ComplexruleBase, IComplexrule
    {
        private ILogger<PreProvisionedVMR> logger;

        public PreProvisionedVMR(ILogger<PreProvisionedVMR> logger) : base (nameof(PreProvisionedVMR), logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Known standard: Polycom's standards format for preprovisioned VMR - Polycom at least sometimes includes a traffic director which might make the URI calls on a different server that illustrated. The instructions for we sent with the reservation or the reservation number itself should make that clear.
        /// </summary>
        protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
        {
            // A VideoconferenceUri must already be set, because the meeting link is found by
            // searching for that address inside the links.
            if (match == null || input == null || string.IsNullOrWhiteSpace(match.VideoconferenceUri))
            {
                return;
            }
            var allUrls = Helper.TakeOutAllHttpsUrlstrings(match, input);
            // Https links are tried first. Http links are searched only when no https link
            // contains the address.
            if (!TryMatch_urlWithUri(match, allUrls))
            {
                var allUrlsHttp = Helper.TakeOutAllHttpUrlstrings( match, input );
                _ = TryMatch_urlWithUri(match, allUrlsHttp);
            }
        }

        private bool TryMatch_urlWithUri(MatchingresultItem match, List<string> allUrls)
        {
            try
            {
                // This takes the first link that contains the address as an ordinal,
                // case-sensitive substring, and it replaces any MeetingUrl already set.
                var urlWithUri = allUrls.Where(u => u != null && u.Contains(match.VideoconferenceUri)).FirstOrDefault();
                if (null != urlWithUri)
                {
                    match.MeetingUrl = urlWithUri;
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to find a URL that contained the URI.");
            }
            return false;
        }
    }
}
