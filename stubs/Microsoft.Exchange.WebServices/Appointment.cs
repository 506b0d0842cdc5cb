// Part of the replacement of the Exchange Web Services managed API (not served by NuGet here): the calendar item, its
// recurrence and occurrences, read from and written to the local store that stands in for the Exchange server
// (ExchangeStore.cs). An occurrence of a series that has no exception of its own has the id "{master id}#{index}".
using System.Collections;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Wraps one stored calendar record. Both constructors and Load(PropertySet) run Read, which
    /// copies the subject, body, attendees and requested extended properties into fields, so edits
    /// stay local until Update writes them back inside ExchangeStore.Use. Load resolves an id to a
    /// stored record that is not deleted. Failing that, it builds a computed occurrence of the
    /// record's series, after checking for deleted and out-of-range indexes. Update stores an
    /// occurrence that has no record of its own as an exception. DeleteStored either records a
    /// deleted occurrence on its master, or marks the item and any exceptions of it deleted.
    /// </summary>
    public class Appointment : Item
    {
        private StoredItem _item;
        private PropertySet _propertySet;
        private MessageBody _body;
        private AttendeeCollection _required;
        private AttendeeCollection _optional;
        private AttendeeCollection _resources;
        private ExtendedPropertyCollection _extendedProperties;
        private DateTime _originalStart;
        private StoredItem _master;

        public Appointment(ExchangeService service) : base(service)
        {
            _item = new StoredItem { Mailbox = service.ActingMailbox };
            Read(_item, null, null);
        }

        internal Appointment(ExchangeService service, StoredItem item, PropertySet propertySet, StoredItem master = null) : base(service)
        {
            Read(item, propertySet, master);
        }

        public override ItemId Id => _item.Id == null ? null : new ItemId(_item.Id);
        public string ICalUid => _item.ICalUid;
        public string Subject { get; set; }
        public MessageBody Body
        {
            get => _body;
            set => _body = value;
        }
        /// <summary>
        /// Start and End can only be read here, and Update writes neither back, while the managed
        /// API lets both be set and saved.
        /// </summary>
        public DateTime Start => _item.Start;
        public DateTime End => _item.End;
        public TimeSpan Duration => _item.End - _item.Start;
        public DateTime OriginalStart => _originalStart;
        public EmailAddress Organizer => _item.Organizer == null ? null : new EmailAddress(_item.Organizer.Name, _item.Organizer.Address);
        public AttendeeCollection RequiredAttendees => _required;
        public AttendeeCollection OptionalAttendees => _optional;
        public AttendeeCollection Resources => _resources;
        public LegacyFreeBusyStatus LegacyFreeBusyStatus => _item.LegacyFreeBusyStatus;
        public Sensitivity Sensitivity => _item.Sensitivity;
        public AppointmentType AppointmentType => _item.AppointmentType;
        public bool IsRecurring => _item.AppointmentType != AppointmentType.Single;
        public int AppointmentSequenceNumber => _item.AppointmentSequenceNumber;
        public FolderId ParentFolderId => new FolderId(WellKnownFolderName.Calendar, _item.Mailbox);
        public ExtendedPropertyCollection ExtendedProperties => _extendedProperties;

        /// <summary>
        /// The recurrence is rebuilt from the store on each read and cannot be set, unlike the
        /// managed API, where Recurrence is settable and saved by Update.
        /// </summary>
        public Recurrence Recurrence => _item.Recurrence == null ? null : Recurrence.From(_item.Recurrence);

        public OccurrenceInfo LastOccurrence
        {
            get
            {
                if (_item.Recurrence == null || (_item.Recurrence.EndDate == null && _item.Recurrence.NumberOfOccurrences == null))
                {
                    return null;
                }
                var last = ExchangeStore.Occurrences(_item).LastOrDefault();
                return last.Index == 0 ? null : new OccurrenceInfo(new ItemId($"{_item.Id}#{last.Index}"), last.Start, last.End, last.Start);
            }
        }

        public OccurrenceInfoCollection ModifiedOccurrences { get; private set; }
        public DeletedOccurrenceInfoCollection DeletedOccurrences { get; private set; }

        public static Task<Appointment> Bind(ExchangeService service, ItemId id) => Bind(service, id, null);

        public static Task<Appointment> Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            service.Answered();
            return Task.FromResult(ExchangeStore.Use(data => Load(service, data, id.UniqueId, propertySet)));
        }

        public static Task<Appointment> BindToRecurringMaster(ExchangeService service, ItemId occurrenceId, PropertySet propertySet)
        {
            service.Answered();
            return Task.FromResult(ExchangeStore.Use(data =>
            {
                var occurrence = Load(service, data, occurrenceId.UniqueId, null);
                var masterId = occurrence._item.MasterId ?? (occurrence._item.AppointmentType == AppointmentType.RecurringMaster ? occurrence._item.Id : null)
                    ?? throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The item is not part of a recurring series.");
                return Load(service, data, masterId, propertySet);
            }));
        }

        public static Task<Appointment> BindToOccurrence(ExchangeService service, ItemId recurringMasterId, int occurrenceIndex, PropertySet propertySet)
        {
            service.Answered();
            return Task.FromResult(ExchangeStore.Use(data => Load(service, data, $"{recurringMasterId.UniqueId}#{occurrenceIndex}", propertySet)));
        }

        public Task Load(PropertySet propertySet)
        {
            ExchangeStore.Use(data =>
            {
                var loaded = Load(Service, data, _item.Id, propertySet);
                Read(loaded._item, propertySet, loaded._master);
            });
            return Task.CompletedTask;
        }

        public Task Update(ConflictResolutionMode conflictResolutionMode) => Update(conflictResolutionMode, SendInvitationsOrCancellationsMode.SendToNone);

        /// <summary>Writes subject, body, attendees and extended properties back; sending invitations raises the sequence number.</summary>
        public Task Update(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode sendInvitationsOrCancellationsMode)
        {
            // The conflict resolution mode is ignored and no change key is compared, so no
            // conflict is ever reported, unlike the managed API with NeverOverwrite.
            Service.Answered();
            ExchangeStore.Use(data =>
            {
                var stored = data.Items.FirstOrDefault(i => i.Id == _item.Id && !i.Deleted);
                if (stored == null)
                {
                    // An occurrence that is changed becomes an exception of its series.
                    var loaded = Load(Service, data, _item.Id, null);
                    stored = loaded._item;
                    stored.AppointmentType = AppointmentType.Exception;
                    stored.Seq = null;
                    data.Items.Add(stored);
                    stored.CreatedSeq = data.Sequence + 1;
                }
                stored.Subject = Subject;
                if (_body != null)
                {
                    stored.Body = _body.Text;
                    stored.BodyType = _body.BodyType;
                }
                stored.RequiredAttendees = _required.Select(a => new StoredAddress { Name = a.Name, Address = a.Address }).ToList();
                stored.OptionalAttendees = _optional.Select(a => new StoredAddress { Name = a.Name, Address = a.Address }).ToList();
                stored.Resources = _resources.Select(a => new StoredAddress { Name = a.Name, Address = a.Address }).ToList();
                foreach (var property in _extendedProperties)
                {
                    stored.ExtendedProperties[property.PropertyDefinition.Key] = property.Value is byte[] bytes ? Convert.ToBase64String(bytes) : property.Value;
                }
                if (sendInvitationsOrCancellationsMode != SendInvitationsOrCancellationsMode.SendToNone)
                {
                    stored.AppointmentSequenceNumber++;
                }
                ExchangeStore.Touch(data, stored);
                _item = stored;
            });
            return Task.CompletedTask;
        }

        public Task Delete(DeleteMode deleteMode, SendCancellationsMode sendCancellationsMode)
        {
            Service.Answered();
            // Both modes are ignored: the item is only marked deleted in the store. Nothing is
            // moved to Deleted Items and no cancellation is sent, as the managed API would do.
            ExchangeStore.Use(data => DeleteStored(data, Load(Service, data, _item.Id, null)._item));
            return Task.CompletedTask;
        }

        public DeclineMeetingMessage CreateDeclineMessage() => new DeclineMeetingMessage(this);

        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T propertyValue)
        {
            propertyValue = default;
            if (propertyDefinition is ExtendedPropertyDefinition definition)
            {
                var property = _extendedProperties.FirstOrDefault(p => p.PropertyDefinition.Key == definition.Key);
                if (property?.Value is T value)
                {
                    propertyValue = value;
                    return true;
                }
                return false;
            }
            if (propertyDefinition is PropertyDefinition named && GetType().GetProperty(named.Name)?.GetValue(this) is T namedValue)
            {
                propertyValue = namedValue;
                return true;
            }
            return false;
        }

        internal static void DeleteStored(StoreData data, StoredItem item)
        {
            if (item.MasterId != null)
            {
                var master = ExchangeStore.Find(data, item.MasterId);
                master.DeletedOccurrences.Add(item.OccurrenceIndex);
                ExchangeStore.Touch(data, master);
                var exception = data.Items.FirstOrDefault(i => i.Id == item.Id);
                if (exception != null)
                {
                    exception.Deleted = true;
                    ExchangeStore.Touch(data, exception);
                }
                return;
            }
            foreach (var stored in data.Items.Where(i => !i.Deleted && (i.Id == item.Id || i.MasterId == item.Id)))
            {
                stored.Deleted = true;
                ExchangeStore.Touch(data, stored);
            }
        }

        internal static StoredItem OccurrenceOf(StoredItem master, int index)
        {
            var occurrence = ExchangeStore.Occurrences(master).FirstOrDefault(o => o.Index == index);
            return new StoredItem
            {
                Id = $"{master.Id}#{index}",
                Mailbox = master.Mailbox,
                ICalUid = master.ICalUid,
                Subject = master.Subject,
                Body = master.Body,
                BodyType = master.BodyType,
                Start = occurrence.Start,
                End = occurrence.End,
                Organizer = master.Organizer,
                RequiredAttendees = master.RequiredAttendees.ToList(),
                OptionalAttendees = master.OptionalAttendees.ToList(),
                Resources = master.Resources.ToList(),
                LegacyFreeBusyStatus = master.LegacyFreeBusyStatus,
                Sensitivity = master.Sensitivity,
                AppointmentType = AppointmentType.Occurrence,
                AppointmentSequenceNumber = master.AppointmentSequenceNumber,
                ExtendedProperties = new Dictionary<string, object>(master.ExtendedProperties),
                MasterId = master.Id,
                OccurrenceIndex = index,
                Seq = master.Seq,
                CreatedSeq = master.CreatedSeq,
            };
        }

        private static Appointment Load(ExchangeService service, StoreData data, string id, PropertySet propertySet)
        {
            var stored = data.Items.FirstOrDefault(i => i.Id == id && !i.Deleted);
            if (stored != null)
            {
                var storedMaster = stored.MasterId == null ? null : data.Items.FirstOrDefault(i => i.Id == stored.MasterId);
                var appointment = new Appointment(service, stored, propertySet, storedMaster);
                appointment.ReadExceptions(data);
                return appointment;
            }
            var hash = id?.LastIndexOf('#') ?? -1;
            if (hash < 0 || !int.TryParse(id.Substring(hash + 1), out var index))
            {
                throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            }
            var master = ExchangeStore.Find(data, id.Substring(0, hash));
            if (master.DeletedOccurrences.Contains(index))
            {
                throw new ServiceResponseException(ServiceError.ErrorCalendarOccurrenceIsDeletedFromRecurrence, "Occurrence with this index was previously deleted from the recurrence.");
            }
            if (index < 1 || !ExchangeStore.Occurrences(master).Any(o => o.Index == index))
            {
                throw new ServiceResponseException(ServiceError.ErrorCalendarOccurrenceIndexIsOutOfRecurrenceRange, "Occurrence index is out of recurrence range.");
            }
            return new Appointment(service, OccurrenceOf(master, index), propertySet, master);
        }

        private void Read(StoredItem item, PropertySet propertySet, StoredItem master)
        {
            _item = item;
            _propertySet = propertySet;
            _master = master;
            Subject = item.Subject;
            _body = new MessageBody(propertySet?.RequestedBodyType ?? item.BodyType, BodyText.As(item.Body, item.BodyType, propertySet?.RequestedBodyType));
            _required = new AttendeeCollection(item.RequiredAttendees.Select(a => new Attendee(a.Name, a.Address)));
            _optional = new AttendeeCollection(item.OptionalAttendees.Select(a => new Attendee(a.Name, a.Address)));
            _resources = new AttendeeCollection(item.Resources.Select(a => new Attendee(a.Name, a.Address)));
            var requested = propertySet?.OfType<ExtendedPropertyDefinition>().ToList() ?? new List<ExtendedPropertyDefinition>();
            _extendedProperties = new ExtendedPropertyCollection(requested
                .Where(d => item.ExtendedProperties.ContainsKey(d.Key))
                .Select(d => new ExtendedProperty(d, d.FromStore(item.ExtendedProperties[d.Key])))
                .ToList());
            _originalStart = master != null ? ExchangeStore.Occurrences(master).FirstOrDefault(o => o.Index == item.OccurrenceIndex).Start : item.Start;
            if (item.AppointmentType == AppointmentType.RecurringMaster)
            {
                ModifiedOccurrences = null;
                DeletedOccurrences = item.DeletedOccurrences.Count == 0 ? null : new DeletedOccurrenceInfoCollection(item.DeletedOccurrences
                    .Select(index => new DeletedOccurrenceInfo(ExchangeStore.Occurrences(item).FirstOrDefault(o => o.Index == index).Start)).ToList());
            }
        }

        /// <summary>Fills ModifiedOccurrences of a master from its exceptions in the store.</summary>
        internal Appointment ReadExceptions(StoreData data)
        {
            if (_item.AppointmentType != AppointmentType.RecurringMaster)
            {
                return this;
            }
            var exceptions = data.Items.Where(i => !i.Deleted && i.MasterId == _item.Id).ToList();
            ModifiedOccurrences = exceptions.Count == 0 ? null : new OccurrenceInfoCollection(exceptions
                .Select(e => new OccurrenceInfo(new ItemId(e.Id), e.Start, e.End, ExchangeStore.Occurrences(_item).FirstOrDefault(o => o.Index == e.OccurrenceIndex).Start)).ToList());
            return this;
        }
    }

    public class OccurrenceInfo
    {
        internal OccurrenceInfo(ItemId itemId, DateTime start, DateTime end, DateTime originalStart)
        {
            ItemId = itemId;
            Start = start;
            End = end;
            OriginalStart = originalStart;
        }

        public ItemId ItemId { get; }
        public DateTime Start { get; }
        public DateTime End { get; }
        public DateTime OriginalStart { get; }
    }

    public class DeletedOccurrenceInfo
    {
        internal DeletedOccurrenceInfo(DateTime originalStart)
        {
            OriginalStart = originalStart;
        }

        public DateTime OriginalStart { get; }
    }

    public class OccurrenceInfoCollection : IEnumerable<OccurrenceInfo>
    {
        private readonly List<OccurrenceInfo> _items;

        internal OccurrenceInfoCollection(List<OccurrenceInfo> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public IEnumerator<OccurrenceInfo> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DeletedOccurrenceInfoCollection : IEnumerable<DeletedOccurrenceInfo>
    {
        private readonly List<DeletedOccurrenceInfo> _items;

        internal DeletedOccurrenceInfoCollection(List<DeletedOccurrenceInfo> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public IEnumerator<DeletedOccurrenceInfo> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A series' pattern; its type name (DailyPattern, WeeklyPattern) tells the kind.</summary>
    public abstract class Recurrence
    {
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? NumberOfOccurrences { get; set; }
        public bool HasEnd => EndDate.HasValue || NumberOfOccurrences.HasValue;

        internal static Recurrence From(StoredRecurrence stored)
        {
            // Every stored pattern other than Daily becomes a WeeklyPattern with no days of the
            // week, while the managed API also has monthly and yearly patterns and a WeeklyPattern
            // that carries DaysOfTheWeek.
            Recurrence recurrence = stored.Pattern == "Daily"
                ? new DailyPattern { Interval = stored.Interval }
                : new WeeklyPattern { Interval = stored.Interval };
            recurrence.StartDate = stored.StartDate;
            recurrence.EndDate = stored.EndDate;
            recurrence.NumberOfOccurrences = stored.NumberOfOccurrences;
            return recurrence;
        }

        public abstract class IntervalPattern : Recurrence
        {
            public int Interval { get; set; }
        }

        public sealed class DailyPattern : IntervalPattern
        {
        }

        public sealed class WeeklyPattern : IntervalPattern
        {
        }
    }
}
