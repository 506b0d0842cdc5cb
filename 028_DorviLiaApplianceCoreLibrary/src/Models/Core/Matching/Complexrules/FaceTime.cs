using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using System;
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules
{
    public class FaceTime: ComplexruleBase, IComplexrule
    {
        ILogger<FaceTime> _logger;

        public FaceTime(ILogger<FaceTime> logger) : base (nameof(FaceTime), logger)
        {
            this._logger = logger;
        }

        protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
        {
            var bodyWashed = this.TryGetWashedContent(match, input);
            if (bodyWashed == null)
            {
                return;
            }
            
            List<UrlHelper.UrlContainerClass> list = UrlHelper.GetAllUrls_complex(bodyWashed, this._logger, UrlFinder.UrlType.Https);
            match.MeetingUrl = list.Find(u => u.UrlString.StartsWith("https://facetime", StringComparison.OrdinalIgnoreCase)).UrlString;
        }
    }
}
