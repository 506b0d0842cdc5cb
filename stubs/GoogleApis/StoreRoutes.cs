// Part of the replacement of the Google.Apis Calendar, Gmail, Directory and CustomSearch clients (not served by NuGet here):
// the routes of the local stand-in for Google's servers, over the store (see LocalStore.cs).
using System.Globalization;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Google.Apis.LocalStore
{
    /// <summary>
    /// Sends each request, by its path segments, to the event, mail, directory-resource or search
    /// handler, which reads and changes the shared store object in place. Each event write and each
    /// sent message takes a fresh number from the store's sequence. Sync tokens are built from
    /// those numbers, and page tokens are plain item offsets.
    /// </summary>
    internal static class StoreRoutes
    {
        private const string SequenceField = "_storeSequence";

        public static (HttpStatusCode, JObject) Route(JObject store, string method, string[] s, Dictionary<string, List<string>> query, JObject body)
        {
            // calendar/v3/calendars/{calendarId}/events[/{eventId}|/watch]
            if (s.Length >= 5 && s[0] == "calendar" && s[2] == "calendars" && s[4] == "events")
            {
                var events = GoogleLocalStore.List(GoogleLocalStore.Section(store, "calendars"), s[3]);
                if (s.Length == 5 && method == "GET") return (HttpStatusCode.OK, ListEvents(store, events, query));
                if (s.Length == 6 && s[5] == "watch" && method == "POST") return (HttpStatusCode.OK, Watch(store, s[3], body));
                if (s.Length == 6) return EventById(store, events, s[5], method, body);
            }
            // gmail/v1/users/{userId}/messages/send
            if (s.Length == 6 && s[0] == "gmail" && s[2] == "users" && s[4] == "messages" && s[5] == "send" && method == "POST")
            {
                var message = (JObject)body.DeepClone();
                // The message is only kept in the store under the user id from the path, and
                // nothing is sent, unlike Gmail.
                message["id"] = GoogleLocalStore.NextSequence(store).ToString("x16");
                message["threadId"] = message["id"];
                message["labelIds"] = new JArray("SENT");
                GoogleLocalStore.List(GoogleLocalStore.Section(store, "messages"), s[3]).Add(message);
                return (HttpStatusCode.OK, new JObject { ["id"] = message["id"], ["threadId"] = message["threadId"], ["labelIds"] = message["labelIds"] });
            }
            // admin/directory/v1/customer/{customer}/resources/calendars
            if (s.Length == 7 && s[0] == "admin" && s[3] == "customer" && s[5] == "resources" && s[6] == "calendars" && method == "GET")
            {
                var resources = GoogleLocalStore.List(store, "calendarResources").Cast<JObject>().Where(r => MatchesResourceQuery(r, First(query, "query"))).ToList();
                return (HttpStatusCode.OK, Page(resources, query, "admin#directory#resources#calendars#calendarResourcesList", "items"));
            }
            // customsearch/v1
            if (s.Length == 2 && s[0] == "customsearch" && method == "GET")
            {
                var words = (First(query, "q") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var imagesOnly = First(query, "searchType") == "image";
                var items = GoogleLocalStore.List(store, "searchResults").Cast<JObject>()
                    .Where(i => !imagesOnly || ((string)i["mime"] ?? string.Empty).StartsWith("image/"))
                    .Where(i => words.All(w => ((string)i["title"] + " " + (string)i["snippet"] + " " + (string)i["link"]).Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .Take(int.TryParse(First(query, "num"), out var num) ? num : 10)
                    .ToList();
                return (HttpStatusCode.OK, new JObject { ["kind"] = "customsearch#search", ["items"] = new JArray(items) });
            }
            throw new StoreError(HttpStatusCode.NotFound, "notFound", $"{method} /{string.Join("/", s)} is not a route of the local store");
        }

        private static JObject ListEvents(JObject store, JArray events, Dictionary<string, List<string>> query)
        {
            IEnumerable<JObject> selected = events.Cast<JObject>();
            var syncToken = First(query, "syncToken");
            if (syncToken != null)
            {
                if (!long.TryParse(syncToken, out var since))
                {
                    throw new StoreError(HttpStatusCode.Gone, "fullSyncRequired", "Sync token is no longer valid, a full sync is required.");
                }
                // With a sync token, timeMin, timeMax, iCalUID and orderBy are silently ignored
                // here, while Google's Calendar service answers such a combination with an error.
                selected = selected.Where(e => e.Value<long>(SequenceField) > since);
            }
            else
            {
                if (First(query, "showDeleted") != "true")
                {
                    selected = selected.Where(e => (string)e["status"] != "cancelled");
                }
                if (TimeOf(First(query, "timeMin")) is { } timeMin)
                {
                    selected = selected.Where(e => !(TimeOf(e["end"]) <= timeMin));
                }
                if (TimeOf(First(query, "timeMax")) is { } timeMax)
                {
                    selected = selected.Where(e => !(TimeOf(e["start"]) >= timeMax));
                }
                if (First(query, "iCalUID") is { } iCalUid)
                {
                    selected = selected.Where(e => (string)e["iCalUID"] == iCalUid);
                }
                // Recurring events are sorted unexpanded, and singleEvents is not needed here;
                // Google accepts this order only with singleEvents=true.
                if (First(query, "orderBy") == "startTime")
                {
                    selected = selected.OrderBy(e => TimeOf(e["start"]));
                }
            }
            var page = Page(selected.ToList(), query, "calendar#events", "items");
            if (page["nextPageToken"] == null)
            {
                page["nextSyncToken"] = (store.Value<long?>("sequence") ?? 0).ToString(CultureInfo.InvariantCulture);
            }
            return page;
        }

        /// <summary>Events added to the store file by hand get an id, status and sequence on first sight, so the next sync reports them.</summary>
        public static void StampNew(JObject store)
        {
            if (store["calendars"] is not JObject calendars)
            {
                return;
            }
            foreach (var stored in calendars.Properties().SelectMany(c => c.Value is JArray events ? events.OfType<JObject>() : Enumerable.Empty<JObject>()))
            {
                if (stored[SequenceField] != null)
                {
                    continue;
                }
                stored["id"] ??= Guid.NewGuid().ToString("N");
                stored["kind"] = "calendar#event";
                stored["status"] ??= "confirmed";
                stored["iCalUID"] ??= stored["id"] + "@local-store";
                Stamp(stored, GoogleLocalStore.NextSequence(store));
            }
        }

        private static (HttpStatusCode, JObject) EventById(JObject store, JArray events, string eventId, string method, JObject body)
        {
            var stored = events.Cast<JObject>().FirstOrDefault(e => (string)e["id"] == eventId);
            if (stored == null || (method != "GET" && (string)stored["status"] == "cancelled"))
            {
                throw new StoreError(stored == null ? HttpStatusCode.NotFound : HttpStatusCode.Gone, stored == null ? "notFound" : "deleted", stored == null ? "Not Found" : "Resource has been deleted");
            }
            switch (method)
            {
                case "GET":
                    return (HttpStatusCode.OK, Output(stored));
                case "PUT":
                    foreach (var property in stored.Properties().Where(p => p.Name != "id" && p.Name != "iCalUID" && p.Name != "created" && p.Name != "kind").ToList())
                    {
                        property.Remove();
                    }
                    stored.Merge(body, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    stored["id"] = eventId;
                    stored["status"] ??= "confirmed";
                    Stamp(stored, GoogleLocalStore.NextSequence(store));
                    return (HttpStatusCode.OK, Output(stored));
                case "PATCH":
                    stored.Merge(body, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore });
                    stored["id"] = eventId;
                    Stamp(stored, GoogleLocalStore.NextSequence(store));
                    return (HttpStatusCode.OK, Output(stored));
                case "DELETE":
                    stored["status"] = "cancelled";
                    Stamp(stored, GoogleLocalStore.NextSequence(store));
                    return (HttpStatusCode.NoContent, null);
            }
            throw new StoreError(HttpStatusCode.MethodNotAllowed, "methodNotAllowed", method);
        }

        private static JObject Watch(JObject store, string calendarId, JObject body)
        {
            var channel = (JObject)body.DeepClone();
            channel["kind"] = "api#channel";
            channel["resourceId"] = calendarId;
            channel["resourceUri"] = $"https://www.googleapis.com/calendar/v3/calendars/{Uri.EscapeDataString(calendarId)}/events";
            if (channel["expiration"] == null && body["params"]?["ttl"] is { } ttl)
            {
                channel["expiration"] = DateTimeOffset.UtcNow.AddSeconds((double)ttl).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            }
            // Only the channel is recorded; no sync or change notification is ever posted to its
            // address, unlike Google's service.
            var channels = GoogleLocalStore.List(store, "channels");
            channels.Where(c => (string)c["id"] == (string)channel["id"]).ToList().ForEach(c => c.Remove());
            channels.Add(channel);
            return channel;
        }

        private static void Stamp(JObject stored, long sequence)
        {
            stored[SequenceField] = sequence;
            stored["updated"] = DateTime.UtcNow.ToString("o");
            stored["etag"] = "\"" + sequence.ToString(CultureInfo.InvariantCulture) + "\"";
        }

        private static JObject Output(JObject stored)
        {
            var output = (JObject)stored.DeepClone();
            output.Remove(SequenceField);
            return output;
        }

        private static JObject Page(List<JObject> items, Dictionary<string, List<string>> query, string kind, string itemsName)
        {
            var start = int.TryParse(First(query, "pageToken"), out var token) ? token : 0;
            // For events, maxResults has no cap here, while Google never returns more than 2500 a
            // page.
            var size = int.TryParse(First(query, "maxResults"), out var max) && max > 0 ? max : 250;
            var page = new JObject { ["kind"] = kind, [itemsName] = new JArray(items.Skip(start).Take(size).Select(Output)) };
            if (start + size < items.Count)
            {
                page["nextPageToken"] = (start + size).ToString(CultureInfo.InvariantCulture);
            }
            return page;
        }

        // name:'Room*' or resourceEmail:'room@x*' is a prefix match on that field; no query matches all.
        private static bool MatchesResourceQuery(JObject resource, string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return true;
            }
            var parts = query.Split(':', 2);
            var field = parts[0] == "name" ? "resourceName" : parts[0];
            var value = parts.Length > 1 ? parts[1].Trim('\'') : string.Empty;
            return value.EndsWith('*')
                ? ((string)resource[field] ?? string.Empty).StartsWith(value.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                : string.Equals((string)resource[field], value, StringComparison.OrdinalIgnoreCase);
        }

        private static DateTimeOffset? TimeOf(JToken time)
        {
            if (time == null)
            {
                return null;
            }
            if (time.Type == JTokenType.String)
            {
                return DateTimeOffset.TryParse((string)time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;
            }
            if (time.Type == JTokenType.Date)
            {
                return time.Value<DateTime>();
            }
            return TimeOf(time["dateTime"]) ?? TimeOf(time["date"]);
        }

        private static DateTimeOffset? TimeOf(string time) => time == null ? null : TimeOf(new JValue(time));

        private static string First(Dictionary<string, List<string>> query, string name)
        {
            return query.TryGetValue(name, out var values) ? values.FirstOrDefault() : null;
        }
    }
}
