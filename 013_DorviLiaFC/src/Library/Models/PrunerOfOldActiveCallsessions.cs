/*
 * Reduces a list of active call sessions to one session per caller and dialed URI, dropping the
 * rest as redial attempts. All sessions with a blank Caller are kept and come first. The other
 * sessions are sorted so that each caller/URI group sits together with the greatest InitiatedAt
 * first. A session is then kept only when its caller or URI differs from the last one kept.
 * Example: caller A dialing X at 10:00 and again at 10:05 keeps only the 10:05 session.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.FC.Library.Models
{
    public class PrunerOfOldActiveCallsessions
    {
        public List<GatewaycallactivityWithTenantid> StripRedialAttempts(List<GatewaycallactivityWithTenantid> activeCallsessions)
        {
            // A null list gives a new empty list, while an empty list is returned as the same
            // instance.
            if (activeCallsessions is null)
                return new List<GatewaycallactivityWithTenantid>();
            if (activeCallsessions.Count == 0)
                return activeCallsessions;

            var result = activeCallsessions.Where(c => string.IsNullOrWhiteSpace(c.Caller)).ToList();

            var possibleByCallerAndDialedUri = activeCallsessions
                .Where(c => string.IsNullOrWhiteSpace(c.Caller) == false)
                .OrderBy(c => c.Caller)
                .ThenBy(c => c.ActualDialedUri)
                .ThenByDescending(c => c.InitiatedAt)
                .ToList();

            foreach (var call in possibleByCallerAndDialedUri)
            {
                var prevCall = result.LastOrDefault();
                if (prevCall is not null && call.Caller == prevCall.Caller && call.ActualDialedUri == prevCall.ActualDialedUri)
                {
                    // Do not add call
                }
                else
                   result.Add(call);
            }
            return result;
        }
    }
}
