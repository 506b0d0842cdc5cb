/*
 * Waits for a Poly endpoint to reach a wanted state by polling values in a PolyEndpointStatusCache
 * that is filled elsewhere, rather than asking the device directly. Each Confirm method builds a
 * predicate over the cache and hands it to one shared loop. The loop re-evaluates the predicate
 * every 200 ms for up to 20 seconds. It yields true as soon as the predicate holds and false on
 * timeout.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using DorviLia.ConferenceControl.Caching;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    // This is a class that is used to verify the status of a Poly endpoint.
    // It relies on the cached status that has been checked over SSH.
    public class PolyEndpointStatusChecker
    {
        private readonly PolyEndpointStatusCache _polyEndpointStatusCache;
        public PolyEndpointStatusChecker(PolyEndpointStatusCache polyEndpointStatusCache)
        {
            _polyEndpointStatusCache = polyEndpointStatusCache;
        }

        /// <summary>
        /// The predicate is checked before the first delay, so a state that already matches returns
        /// true at once. With 200 ms waits the predicate runs at most about 100 times before the 20
        /// second limit ends the loop with false.
        /// </summary>
        private static async Task<bool> RepeatUntilExpectedStatusOrTimeout(Func<bool> checkMuteStatus)
        {
            long timestamp = Stopwatch.GetTimestamp();
            while (Stopwatch.GetElapsedTime(timestamp) < TimeSpan.FromSeconds(20))
            {
                bool muteStatus = checkMuteStatus();
                if (muteStatus)
                {
                    return true;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(200));
            }
            return false;
        }

        public Task<bool> ConfirmMuteStatus(string endpointId, string expectedStatus)
        {
            // Define a function to check mute status against the expected state of "On" or "Off"
            Func<bool> statusChecker = () =>
            {
                var isMuted = _polyEndpointStatusCache.IsEndpointMuted(endpointId);
                // Any expectedStatus other than exactly "On" or "Off" (case-sensitive) never
                // matches. Such a call waits the full 20 seconds and returns false.
                if (isMuted && expectedStatus == "On") return true;
                if (!isMuted && expectedStatus == "Off") return true;
                return false;
            };
            return RepeatUntilExpectedStatusOrTimeout(statusChecker);
        }

        public Task<bool> ConfirmEndpointInCall(string endpointId, string expectedUri)
        {
            Func<bool> statusChecker = () =>
            {
                var connectedUri = _polyEndpointStatusCache.GetEndpointConnectedUri(endpointId);
                // The comparison ignores case, for example "SIP:Room@x" matches "sip:room@x". A
                // null cached URI matches only a null expectedUri.
                return string.Equals(connectedUri, expectedUri, StringComparison.OrdinalIgnoreCase);
            };
            return RepeatUntilExpectedStatusOrTimeout(statusChecker);
        }
        public Task<bool> ConfirmEndpointCallDisconnect(string endpointId, string callId)
        {
            // NOTE: callId is not currently used.
            Func<bool> statusChecker = () =>
            {
                var connectedUri = _polyEndpointStatusCache.GetEndpointConnectedUri(endpointId);
                // Both a null and an empty cached URI count as disconnected.
                return string.IsNullOrEmpty(connectedUri);
            };
            return RepeatUntilExpectedStatusOrTimeout(statusChecker);
        }
    }
}
