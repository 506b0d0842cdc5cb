// Replacement of the Exchange Web Services managed API (Microsoft.Exchange.WebServices.Data), which NuGet does not
// serve here: only the types and members DorviLia calls. Every call is answered by the local store that stands in for
// the Exchange server (ExchangeStore.cs).
using System.Collections;
using System.Collections.ObjectModel;
using System.Net;
using System.Text.RegularExpressions;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Imitates the EWS managed API by answering calls from the JSON-backed ExchangeStore rather
    /// than a server: most calls run one query or change inside ExchangeStore.Use, which loads the
    /// store, applies the change and writes it back, then wrap the rows in the API's result types.
    /// Each call made through the service marks it as answered so ServerInfo gets filled. The
    /// mailbox a call works on is the folder id's mailbox, else the impersonated user, else the
    /// credentials' user name.
    /// </summary>
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }
    public enum WellKnownFolderName { Calendar, Contacts, DeletedItems, Drafts, Inbox, Journal, Notes, Outbox, SentItems, Tasks }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum BodyType { HTML, Text }
    public enum AppointmentType { Single, Occurrence, Exception, RecurringMaster }
    public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF, WorkingElsewhere, NoData }
    public enum Sensitivity { Normal, Personal, Private, Confidential }
    public enum ChangeType { Create, Update, Delete, ReadFlagChange }
    public enum ConflictResolutionMode { NeverOverwrite, AutoResolve, AlwaysOverwrite }
    public enum SendInvitationsOrCancellationsMode { SendToNone, SendOnlyToAll, SendOnlyToChanged, SendToAllAndSaveCopy, SendToChangedAndSaveCopy }
    public enum SendCancellationsMode { SendToNone, SendOnlyToAll, SendToAllAndSaveCopy }
    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }
    public enum SyncFolderItemsScope { NormalItems, NormalAndAssociatedItems }
    public enum ResolveNameSearchLocation { DirectoryOnly, DirectoryThenContacts, ContactsOnly, ContactsThenDirectory }
    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }
    public enum MapiPropertyType { Binary, Boolean, Integer, String, SystemTime }
    public enum DefaultExtendedPropertySet { Meeting, Appointment, Common, PublicStrings, Address, InternetHeaders, CalendarAssistant, UnifiedMessaging, Task, Sharing }
    public enum ServiceError { NoError, ErrorItemNotFound, ErrorInvalidSyncStateData, ErrorCalendarOccurrenceIsDeletedFromRecurrence, ErrorCalendarOccurrenceIndexIsOutOfRecurrenceRange }

    public abstract class ExchangeCredentials
    {
    }

    public class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(string username, string password, string domain)
        {
            Credentials = new NetworkCredential(username, password, domain);
        }

        public ICredentials Credentials { get; }
    }

    public class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token)
        {
            Token = token;
        }

        internal string Token { get; }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            IdType = idType;
            Id = id;
        }

        public ConnectingIdType IdType { get; set; }
        public string Id { get; set; }
    }

    public class ExchangeServerInfo
    {
        public int MajorVersion { get; internal set; } = 15;
        public int MinorVersion { get; internal set; }
        public string VersionString { get; internal set; }

        public override string ToString() => $"{MajorVersion:d2}.{MinorVersion:d2} (local store)";
    }

    public class ServiceResponseException : Exception
    {
        internal ServiceResponseException(ServiceError errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ServiceError ErrorCode { get; }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; }
        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public bool PreAuthenticate { get; set; }
        public IWebProxy WebProxy { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();
        public ExchangeServerInfo ServerInfo { get; internal set; }

        /// <summary>The mailbox the service acts as: the impersonated user, else the user of the credentials.</summary>
        internal string ActingMailbox => ImpersonatedUserId?.Id ?? ((Credentials as WebCredentials)?.Credentials as NetworkCredential)?.UserName;

        /// <summary>
        /// ServerInfo is set on the first call to a fixed major version 15 and the requested
        /// version's name, not read from the server's reply as in EWS; Url, proxy, headers and
        /// password are never used, so an unset Url raises no error here, unlike EWS, which throws
        /// before sending.
        /// </summary>
        internal void Answered()
        {
            ServerInfo ??= new ExchangeServerInfo { VersionString = RequestedServerVersion.ToString() };
        }

        public Task<FindItemsResults<Appointment>> FindAppointments(FolderId parentFolderId, CalendarView calendarView)
        {
            Answered();
            // No access check is made when the folder names another user's mailbox, while Exchange
            // refuses such a request without delegate or impersonation rights.
            var mailbox = parentFolderId.Mailbox?.Address ?? ActingMailbox;
            var found = ExchangeStore.Use(data =>
            {
                var result = new List<Appointment>();
                foreach (var item in data.Items.Where(i => !i.Deleted && Same(i.Mailbox, mailbox) && i.MasterId == null))
                {
                    if (item.Recurrence == null)
                    {
                        if (item.Start < calendarView.EndDate && item.End > calendarView.StartDate)
                        {
                            result.Add(new Appointment(this, item, null));
                        }
                        continue;
                    }
                    foreach (var occurrence in ExchangeStore.Occurrences(item).TakeWhile(o => o.Start < calendarView.EndDate))
                    {
                        if (occurrence.End <= calendarView.StartDate || item.DeletedOccurrences.Contains(occurrence.Index))
                        {
                            continue;
                        }
                        var exception = data.Items.FirstOrDefault(i => !i.Deleted && i.MasterId == item.Id && i.OccurrenceIndex == occurrence.Index);
                        result.Add(exception != null ? new Appointment(this, exception, null) : new Appointment(this, Appointment.OccurrenceOf(item, occurrence.Index), null));
                    }
                }
                return result.OrderBy(a => a.Start).Take(calendarView.MaxItemsReturned ?? int.MaxValue).ToList();
            });
            return Task.FromResult(new FindItemsResults<Appointment>(found));
        }

        /// <summary>The sync state is the store's sequence number at the last sync; items changed since are reported.</summary>
        public Task<ChangeCollection<ItemChange>> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet, IEnumerable<ItemId> ignoredItemIds, int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
        {
            Answered();
            var mailbox = syncFolderId.Mailbox?.Address ?? ActingMailbox;
            // The folder name, ignoredItemIds and syncScope are not used here, so changes to every
            // item of the mailbox are reported; and maxChangesReturned is not checked against the
            // 1 to 512 range that the EWS client enforces.
            long since = 0;
            if (!string.IsNullOrEmpty(syncState) && !long.TryParse(syncState, out since))
            {
                throw new ServiceResponseException(ServiceError.ErrorInvalidSyncStateData, "Synchronization state data is corrupt or otherwise invalid.");
            }
            var changes = ExchangeStore.Use(data =>
            {
                var changed = data.Items
                    .Where(i => Same(i.Mailbox, mailbox) && i.Seq > since && !(i.Deleted && i.CreatedSeq > since) && !(i.Deleted && string.IsNullOrEmpty(syncState)))
                    .OrderBy(i => i.Seq)
                    .ToList();
                var page = changed.Take(maxChangesReturned).ToList();
                var collection = new ChangeCollection<ItemChange>
                {
                    MoreChangesAvailable = changed.Count > page.Count,
                    SyncState = (page.Count > 0 ? page.Last().Seq.Value : Math.Max(since, data.Sequence)).ToString(),
                };
                foreach (var item in page)
                {
                    var type = item.Deleted ? ChangeType.Delete : item.CreatedSeq > since ? ChangeType.Create : ChangeType.Update;
                    collection.Add(new ItemChange(type, new ItemId(item.Id), item.Deleted ? null : new Appointment(this, item, propertySet).ReadExceptions(data)));
                }
                return collection;
            });
            return Task.FromResult(changes);
        }

        public Task<NameResolutionCollection> ResolveName(string nameToResolve, ResolveNameSearchLocation searchScope, bool returnContactDetails)
        {
            Answered();
            // searchScope and returnContactDetails are ignored here: only the store's directory is
            // searched, by exact address or by name prefix, whereas EWS honours the scope and can
            // search contacts as well.
            var matches = ExchangeStore.Use(data => data.Directory
                .Where(d => Same(d.Address, nameToResolve) || (d.Name ?? string.Empty).StartsWith(nameToResolve ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .Select(d => new NameResolution(new EmailAddress(d.Name, d.Address)))
                .ToList());
            return Task.FromResult(new NameResolutionCollection(matches));
        }

        public Task<EmailAddressCollection> GetRoomLists()
        {
            Answered();
            var lists = ExchangeStore.Use(data => data.RoomLists.Select(l => new EmailAddress(l.Name, l.Address)).ToList());
            return Task.FromResult(new EmailAddressCollection(lists));
        }

        public Task<Collection<EmailAddress>> GetRooms(EmailAddress emailAddress)
        {
            Answered();
            var rooms = ExchangeStore.Use(data => data.RoomLists.FirstOrDefault(l => Same(l.Address, emailAddress.Address))?.Rooms.Select(r => new EmailAddress(r.Name, r.Address)).ToList()
                ?? throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The room list was not found."));
            return Task.FromResult(new Collection<EmailAddress>(rooms));
        }

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate, int maxItemsReturned)
        {
            StartDate = startDate;
            EndDate = endDate;
            MaxItemsReturned = maxItemsReturned;
        }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int? MaxItemsReturned { get; set; }
    }

    public class ItemView
    {
        public ItemView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; set; }
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults(List<TItem> items)
        {
            Items = new Collection<TItem>(items);
        }

        public Collection<TItem> Items { get; }

        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ChangeCollection<TChange> : IEnumerable<TChange>
    {
        private readonly List<TChange> _changes = new List<TChange>();

        public string SyncState { get; internal set; }
        public bool MoreChangesAvailable { get; internal set; }
        public int Count => _changes.Count;

        internal void Add(TChange change) => _changes.Add(change);

        public IEnumerator<TChange> GetEnumerator() => _changes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ItemChange
    {
        internal ItemChange(ChangeType changeType, ItemId itemId, Item item)
        {
            ChangeType = changeType;
            ItemId = itemId;
            Item = item;
        }

        public ChangeType ChangeType { get; }
        public ItemId ItemId { get; }
        public Item Item { get; }
    }

    public class NameResolution
    {
        internal NameResolution(EmailAddress mailbox)
        {
            Mailbox = mailbox;
        }

        public EmailAddress Mailbox { get; }
    }

    public class NameResolutionCollection : IEnumerable<NameResolution>
    {
        private readonly List<NameResolution> _items;

        internal NameResolutionCollection(List<NameResolution> items)
        {
            _items = items;
        }

        public int Count => _items.Count;
        public NameResolution this[int index] => _items[index];

        public IEnumerator<NameResolution> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EmailAddress
    {
        public EmailAddress(string smtpAddress)
        {
            Address = smtpAddress;
        }

        public EmailAddress(string name, string smtpAddress)
        {
            Name = name;
            Address = smtpAddress;
        }

        public string Name { get; set; }
        public string Address { get; set; }

        public override string ToString() => string.IsNullOrEmpty(Name) ? Address : $"{Name} <{Address}>";
    }

    public class Mailbox : EmailAddress
    {
        public Mailbox(string smtpAddress) : base(smtpAddress)
        {
        }

        public static implicit operator Mailbox(string smtpAddress) => new Mailbox(smtpAddress);
    }

    public class Attendee : EmailAddress
    {
        public Attendee(string name, string smtpAddress) : base(name, smtpAddress)
        {
        }
    }

    public class EmailAddressCollection : IEnumerable<EmailAddress>
    {
        private readonly List<EmailAddress> _items;

        public EmailAddressCollection() : this(new List<EmailAddress>())
        {
        }

        internal EmailAddressCollection(List<EmailAddress> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public EmailAddress Add(string smtpAddress)
        {
            // This check belongs to the stub alone; EWS adds the address without testing it for an
            // @ sign.
            if (string.IsNullOrWhiteSpace(smtpAddress) || !smtpAddress.Contains('@'))
            {
                throw new ArgumentException("Not an e-mail address.", nameof(smtpAddress));
            }
            var address = new EmailAddress(smtpAddress);
            _items.Add(address);
            return address;
        }

        public IEnumerator<EmailAddress> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AttendeeCollection : IEnumerable<Attendee>
    {
        private readonly List<Attendee> _items;

        internal AttendeeCollection(IEnumerable<Attendee> items)
        {
            _items = items.ToList();
        }

        public int Count => _items.Count;

        public bool Remove(Attendee attendee) => _items.Remove(attendee);

        public IEnumerator<Attendee> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MessageBody
    {
        public MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }

        public BodyType BodyType { get; set; }
        public string Text { get; set; }

        public static implicit operator string(MessageBody messageBody) => messageBody?.Text;
        public static implicit operator MessageBody(string textBody) => new MessageBody(BodyType.HTML, textBody);

        public override string ToString() => Text ?? string.Empty;
    }

    public abstract class ServiceId
    {
        protected ServiceId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }

        public override string ToString() => UniqueId;
    }

    public class ItemId : ServiceId
    {
        public ItemId(string uniqueId) : base(uniqueId)
        {
        }

        public static implicit operator ItemId(string uniqueId) => new ItemId(uniqueId);
    }

    public class FolderId : ServiceId
    {
        public FolderId(WellKnownFolderName folderName) : base(folderName.ToString())
        {
            FolderName = folderName;
        }

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) : this(folderName)
        {
            Mailbox = mailbox;
        }

        public WellKnownFolderName? FolderName { get; }
        public Mailbox Mailbox { get; }
    }

    public abstract class PropertyDefinitionBase
    {
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class AppointmentSchema
    {
        public static readonly PropertyDefinition Start = new PropertyDefinition("Start");
        public static readonly PropertyDefinition End = new PropertyDefinition("End");
        public static readonly PropertyDefinition OriginalStart = new PropertyDefinition("OriginalStart");
        public static readonly PropertyDefinition AppointmentType = new PropertyDefinition("AppointmentType");
        public static readonly PropertyDefinition MyResponseType = new PropertyDefinition("MyResponseType");
        public static readonly PropertyDefinition IsMeeting = new PropertyDefinition("IsMeeting");
        public static readonly PropertyDefinition ICalUid = new PropertyDefinition("ICalUid");
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, int id, MapiPropertyType mapiType)
        {
            Id = id;
            MapiType = mapiType;
            Key = $"{propertySet}:{id}";
        }

        public ExtendedPropertyDefinition(Guid propertySetId, string name, MapiPropertyType mapiType)
        {
            Name = name;
            MapiType = mapiType;
            Key = $"{propertySetId:D}:{name}";
        }

        public int? Id { get; }
        public string Name { get; }
        public MapiPropertyType MapiType { get; }

        /// <summary>The name of the property in the store.</summary>
        internal string Key { get; }

        internal object FromStore(object value)
        {
            return value is string text && MapiType == MapiPropertyType.Binary ? Convert.FromBase64String(text) : value;
        }
    }

    public class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition propertyDefinition, object value)
        {
            PropertyDefinition = propertyDefinition;
            Value = value;
        }

        public ExtendedPropertyDefinition PropertyDefinition { get; }
        public object Value { get; set; }
    }

    public class ExtendedPropertyCollection : IEnumerable<ExtendedProperty>
    {
        private readonly List<ExtendedProperty> _items;

        internal ExtendedPropertyCollection(List<ExtendedProperty> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public IEnumerator<ExtendedProperty> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertySet : IEnumerable<PropertyDefinitionBase>
    {
        private readonly List<PropertyDefinitionBase> _properties = new List<PropertyDefinitionBase>();

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            _properties.AddRange(additionalProperties);
        }

        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties)
        {
        }

        public static PropertySet FirstClassProperties => new PropertySet(BasePropertySet.FirstClassProperties);

        public BasePropertySet BasePropertySet { get; set; }
        public BodyType? RequestedBodyType { get; set; }

        public void Add(PropertyDefinitionBase property) => _properties.Add(property);

        public IEnumerator<PropertyDefinitionBase> GetEnumerator() => _properties.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(StoredItem item);

        public class IsEqualTo : SearchFilter
        {
            private readonly ExtendedPropertyDefinition _property;
            private readonly object _value;

            public IsEqualTo(ExtendedPropertyDefinition propertyDefinition, object value)
            {
                _property = propertyDefinition;
                _value = value;
            }

            internal override bool Matches(StoredItem item)
            {
                if (!item.ExtendedProperties.TryGetValue(_property.Key, out var stored))
                {
                    return false;
                }
                var value = _property.FromStore(stored);
                return value is byte[] bytes && _value is byte[] wanted ? bytes.SequenceEqual(wanted) : Equals(value?.ToString(), _value?.ToString());
            }
        }
    }

    public class Folder
    {
        private readonly FolderId _id;

        private Folder(ExchangeService service, FolderId id)
        {
            Service = service;
            _id = id;
        }

        public ExchangeService Service { get; }

        public static Task<Folder> Bind(ExchangeService service, FolderId id)
        {
            // Binding never fails here, whatever the folder or mailbox, whereas EWS asks the
            // server and throws when the folder cannot be found or reached.
            service.Answered();
            return Task.FromResult(new Folder(service, id));
        }

        public static Task<Folder> Bind(ExchangeService service, WellKnownFolderName name) => Bind(service, new FolderId(name));

        public Task<FindItemsResults<Item>> FindItems(SearchFilter searchFilter, ItemView view)
        {
            // The folder in the id is not used: all undeleted items of the mailbox are searched
            // and each is returned as an Appointment, where EWS searches only the bound folder.
            var mailbox = _id.Mailbox?.Address ?? Service.ActingMailbox;
            var found = ExchangeStore.Use(data => data.Items
                .Where(i => !i.Deleted && ExchangeService.Same(i.Mailbox, mailbox) && searchFilter.Matches(i))
                .Take(view.PageSize)
                .Select(i => (Item)new Appointment(Service, i, null).ReadExceptions(data))
                .ToList());
            return Task.FromResult(new FindItemsResults<Item>(found));
        }
    }

    public abstract class Item
    {
        protected Item(ExchangeService service)
        {
            Service = service;
        }

        public ExchangeService Service { get; }
        public abstract ItemId Id { get; }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service)
        {
        }

        public override ItemId Id => null;
        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();
        public string Subject { get; set; }
        public MessageBody Body { get; set; }

        public Task SendAndSaveCopy()
        {
            Service.Answered();
            ExchangeStore.Use(data => data.SentMessages.Add(new StoredMessage
            {
                Kind = "Message",
                From = Service.ActingMailbox,
                To = ToRecipients.Select(r => r.Address).ToList(),
                Subject = Subject,
                Body = Body?.Text,
                Sent = DateTime.UtcNow,
            }));
            return Task.CompletedTask;
        }
    }

    public class DeclineMeetingMessage
    {
        private readonly Appointment _appointment;

        internal DeclineMeetingMessage(Appointment appointment)
        {
            _appointment = appointment;
        }

        /// <summary>Tells the organizer, and takes the item out of the calendar, as a decline does.</summary>
        public Task Send()
        {
            ExchangeStore.Use(data =>
            {
                var item = ExchangeStore.Find(data, _appointment.Id.UniqueId);
                data.SentMessages.Add(new StoredMessage
                {
                    Kind = "Decline",
                    From = item.Mailbox,
                    To = new List<string> { item.Organizer?.Address },
                    Subject = "Declined: " + item.Subject,
                    ItemId = item.Id,
                    Sent = DateTime.UtcNow,
                });
                Appointment.DeleteStored(data, item);
            });
            return Task.CompletedTask;
        }
    }

    internal static class BodyText
    {
        public static string As(string body, BodyType stored, BodyType? requested)
        {
            if (body == null || requested != BodyType.Text || stored == BodyType.Text)
            {
                return body;
            }
            // Exchange converts HTML to text on the server; here a few regular expressions stand
            // in, so "<p>a</p><br/>b" becomes "<p>a\r\n\r\nb" after this line and "a\r\n\r\nb"
            // once the remaining tags are stripped.
            var text = Regex.Replace(body, @"<(br|/p|/div)\s*/?>", "\r\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<head.*?</head>|<style.*?</style>|<[^>]+>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return WebUtility.HtmlDecode(text).Trim();
        }
    }
}
