// Part of the replacement of the Exchange Web Services managed API (Microsoft.Exchange.WebServices.Data), which NuGet
// does not serve here. The plain stand-in for the Exchange server: mailboxes, their calendar items, room lists, the
// directory and sent mail live in the JSON file named by the setting EWS_STORE_FILE (environment). What one call
// changes there is what a later call (a bind, a calendar view, a folder sync) sees. An item without a "Seq" (added to
// the file by hand) is stamped with the next sequence number on the next read, so the next sync reports it as created.
using Newtonsoft.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    internal class StoreData
    {
        public long Sequence { get; set; }
        public List<StoredItem> Items { get; set; } = new List<StoredItem>();
        public List<StoredRoomList> RoomLists { get; set; } = new List<StoredRoomList>();
        public List<StoredAddress> Directory { get; set; } = new List<StoredAddress>();
        public List<StoredMessage> SentMessages { get; set; } = new List<StoredMessage>();
    }

    internal class StoredAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    internal class StoredRoomList : StoredAddress
    {
        public List<StoredAddress> Rooms { get; set; } = new List<StoredAddress>();
    }

    internal class StoredMessage
    {
        public string From { get; set; }
        public List<string> To { get; set; } = new List<string>();
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Kind { get; set; }
        public string ItemId { get; set; }
        public DateTime Sent { get; set; }
    }

    internal class StoredRecurrence
    {
        /// <summary>Daily or Weekly: the occurrences are StartDate plus Interval days or weeks, at the master's time of day.</summary>
        public string Pattern { get; set; } = "Weekly";
        public int Interval { get; set; } = 1;
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? NumberOfOccurrences { get; set; }
    }

    internal class StoredItem
    {
        public string Id { get; set; }
        public string Mailbox { get; set; }
        public string ICalUid { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public BodyType BodyType { get; set; } = BodyType.HTML;
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public StoredAddress Organizer { get; set; }
        public List<StoredAddress> RequiredAttendees { get; set; } = new List<StoredAddress>();
        public List<StoredAddress> OptionalAttendees { get; set; } = new List<StoredAddress>();
        public List<StoredAddress> Resources { get; set; } = new List<StoredAddress>();
        public LegacyFreeBusyStatus LegacyFreeBusyStatus { get; set; } = LegacyFreeBusyStatus.Busy;
        public Sensitivity Sensitivity { get; set; } = Sensitivity.Normal;
        public AppointmentType AppointmentType { get; set; } = AppointmentType.Single;
        public int AppointmentSequenceNumber { get; set; }
        public Dictionary<string, object> ExtendedProperties { get; set; } = new Dictionary<string, object>();
        public StoredRecurrence Recurrence { get; set; }
        /// <summary>For an exception: its master and 1-based occurrence index; DeletedOccurrences holds deleted indexes of a master.</summary>
        public string MasterId { get; set; }
        public int OccurrenceIndex { get; set; }
        public List<int> DeletedOccurrences { get; set; } = new List<int>();
        public bool Deleted { get; set; }
        public long? Seq { get; set; }
        public long CreatedSeq { get; set; }
    }

    internal static class ExchangeStore
    {
        public const string StoreFileSetting = "EWS_STORE_FILE";
        private static readonly object _lock = new object();

        private static string StoreFile => Environment.GetEnvironmentVariable(StoreFileSetting) is { Length: > 0 } file
            ? file
            : Path.Combine(Path.GetTempPath(), "ews-store.json");

        public static T Use<T>(Func<StoreData, T> action)
        {
            lock (_lock)
            {
                var data = File.Exists(StoreFile) ? JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(StoreFile)) ?? new StoreData() : new StoreData();
                foreach (var item in data.Items.Where(i => i.Seq == null))
                {
                    item.Id ??= Guid.NewGuid().ToString("N");
                    item.ICalUid ??= item.Id;
                    item.Seq = item.CreatedSeq = ++data.Sequence;
                }
                var result = action(data);
                File.WriteAllText(StoreFile, JsonConvert.SerializeObject(data, Formatting.Indented));
                return result;
            }
        }

        public static void Use(Action<StoreData> action) => Use<object>(data => { action(data); return null; });

        public static StoredItem Find(StoreData data, string id)
        {
            return data.Items.FirstOrDefault(i => i.Id == id && !i.Deleted)
                ?? throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
        }

        public static void Touch(StoreData data, StoredItem item)
        {
            item.Seq = ++data.Sequence;
        }

        /// <summary>The occurrences of a master, with their 1-based index, start and end.</summary>
        public static IEnumerable<(int Index, DateTime Start, DateTime End)> Occurrences(StoredItem master)
        {
            var recurrence = master.Recurrence;
            if (recurrence == null)
            {
                yield break;
            }
            var step = TimeSpan.FromDays((recurrence.Pattern == "Daily" ? 1 : 7) * Math.Max(1, recurrence.Interval));
            var duration = master.End - master.Start;
            var start = recurrence.StartDate.Date + master.Start.TimeOfDay;
            for (var index = 1; index <= (recurrence.NumberOfOccurrences ?? 1000); index++, start += step)
            {
                if (recurrence.EndDate.HasValue && start.Date > recurrence.EndDate.Value.Date)
                {
                    yield break;
                }
                yield return (index, start, start + duration);
            }
        }
    }
}
