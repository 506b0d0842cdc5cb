/*
 * Given an address, finds the first people-count-tracking endpoint in the configuration whose URI,
 * room address or any alias equals that address ignoring case, and returns every address that
 * endpoint is known by. Callers can then match a conference against any of those addresses and not
 * just the one they started with.
 */
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using System.Linq;

namespace DorviLia.ConferenceControl.Helpers
{
    public class EndpointHelper
    {
        public List<string> GetAllAliases(List<CoreEndpointResponse> config, string uri)
        {
            List<string> urisToBeMatched = new List<string>();
            // Null or empty input gives an empty list rather than null, so callers can always
            // enumerate the result.
            if (config == null || config.Count == 0 || string.IsNullOrEmpty(uri))
            {
                return urisToBeMatched;
            }

            // Both sides are lowercased before comparing, so "Room@Host" matches "room@host".
            uri = uri.ToLower();

            var ep = config.FirstOrDefault(ep => ep.PeopleCountTracking && ((ep.Aliases != null && ep.Aliases.Count > 0 &&
                                                                            ep.Aliases.ConvertAll(a => a.ToLower()).Contains(uri)) ||
                                                                            (ep.URI != null && ep.URI.ToLower().Equals(uri)) ||
                                                                            (ep.RoomAddress != null && ep.RoomAddress.ToLower().Equals(uri))));
            if (ep == null)
            {
                return urisToBeMatched;
            }

            // The result is ordered URI, room address, then aliases, keeping their original
            // casing, and duplicates are not removed.
            if (ep.URI != null)
            {
                urisToBeMatched.Add(ep.URI);
            }
            if (ep.RoomAddress != null)
            {
                urisToBeMatched.Add(ep.RoomAddress);
            }
            if (ep.Aliases != null && ep.Aliases.Count > 0)
            {
                urisToBeMatched.AddRange(ep.Aliases);
            }

            return urisToBeMatched;
        }
    }
}
