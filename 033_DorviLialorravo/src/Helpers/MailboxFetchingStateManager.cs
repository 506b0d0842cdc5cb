/*
 * Tracks how far deleted-item and sent-item fetching has progressed for each mailbox address, so
 * each fetch can resume from the last processed timestamp. The constructor loads the state once
 * from the raw data store into two dictionaries keyed by email address. The state for a mailbox is
 * written back after every update. A nested tracker advances the timestamp and uses item ids to
 * step past an item seen twice at the same time.
 */
using DorviLia.lorravo.Database;
using static DorviLia.lorravo.Models.RawData;

namespace DorviLia.lorravo.Helpers
{
    public class MailboxFetchingStateManager
    {
        /// <summary>
        /// The value only moves forward: earlier timestamps are ignored, and later ones replace the
        /// value and restart the id list. At an equal timestamp a new id is recorded, while a
        /// repeated id moves the value one second forward and clears the list, so T with A, then T
        /// with A again, gives T+1s.
        /// </summary>
        private class LastSyncedItemTimestamp
        {
          public DateTime LastRetrievedTimestamp { get; private set; }

          /// <summary>
          /// Ids already reported at the current timestamp. The list starts empty, including after
          /// loading from storage.
          /// </summary>
          private List<string> seenIdsWithThisValue = new List<string>();

          public LastSyncedItemTimestamp(DateTime timestamp)
          {
            LastRetrievedTimestamp = timestamp;
          }

          public void SetLastRetrievedTimestamp(DateTime timestamp, string id)
          {
            if (timestamp == LastRetrievedTimestamp)
            {
              // If we've seen this ID before, nudge the timestamp. We're assuming no duplicate timestamps.
              if (seenIdsWithThisValue.Contains(id))
              {
                LastRetrievedTimestamp = timestamp.AddSeconds(1);
                seenIdsWithThisValue.Clear();
              }
              else
              {
                LastRetrievedTimestamp = timestamp;
                seenIdsWithThisValue.Add(id);
              }
            }
            else if (timestamp > LastRetrievedTimestamp)
            {
              // Track this timestamp and ID.
              LastRetrievedTimestamp = timestamp;
              seenIdsWithThisValue.Clear();
              seenIdsWithThisValue.Add(id);
            }
          }
        }

        private class LastRetrievedTimestamps
        {
            public DateTime LastRetrievedDeletedItemTimestamp { get; set; }
            public DateTime LastRetrievedSentItemTimestamp { get; set; }
        }

        private Dictionary<string, LastSyncedItemTimestamp> lastRetrievedDeletedItemTimestamp = new Dictionary<string, LastSyncedItemTimestamp>();
        private Dictionary<string, LastSyncedItemTimestamp> lastRetrievedSentItemTimestamp = new Dictionary<string, LastSyncedItemTimestamp>();

        /// <summary>
        /// Mailboxes with no stored state start one day before the current UTC time.
        /// </summary>
        private TimeSpan defaultValueOffsetFromNow = TimeSpan.FromDays(-1);

        private readonly RawDAL rawDal;

        public MailboxFetchingStateManager(RawDAL rawDAL)
        {
            rawDal = rawDAL;
            LoadTimestamps();
        }

        private void LoadTimestamps()
        {
            var allState = rawDal.GetAllState<LastRetrievedTimestamps>(ProviderKind.Mailbox);
            foreach (var kvp in allState)
            {
                this.lastRetrievedDeletedItemTimestamp[kvp.Key] = new LastSyncedItemTimestamp(kvp.Value.LastRetrievedDeletedItemTimestamp);
                this.lastRetrievedSentItemTimestamp[kvp.Key] = new LastSyncedItemTimestamp(kvp.Value.LastRetrievedSentItemTimestamp);
            }
        }

        /// <summary>
        /// Writes both timestamps for the mailbox in one record. If a dictionary has no entry for
        /// the mailbox, that field is saved as DateTime's default value.
        /// </summary>
        private void SaveTimestamps(string emailAddress)
        {
            var data = new LastRetrievedTimestamps();
            if (lastRetrievedDeletedItemTimestamp.TryGetValue(emailAddress, out var deleted))
            {
                data.LastRetrievedDeletedItemTimestamp = deleted.LastRetrievedTimestamp;
            }
            if (lastRetrievedSentItemTimestamp.TryGetValue(emailAddress, out var sent))
            {
                data.LastRetrievedSentItemTimestamp = sent.LastRetrievedTimestamp;
            }

            rawDal.SaveState(ProviderKind.Mailbox, emailAddress, data);
        }

        private LastSyncedItemTimestamp GetLastRetrieved(string emailAddress, Dictionary<string, LastSyncedItemTimestamp> lastRetrievedTimestamps)
        {
            if (!lastRetrievedTimestamps.TryGetValue(emailAddress, out var value))
            {
              // The default is cached in memory here but is persisted only when a later set call
              // saves this mailbox.
              value = new LastSyncedItemTimestamp(DateTime.UtcNow.Add(defaultValueOffsetFromNow));
              lastRetrievedTimestamps[emailAddress] = value;
            }

            return value;
        }

        public DateTime GetLastRetrievedDeletedItemTimestamp(string emailAddress)
        {
            return GetLastRetrieved(emailAddress, lastRetrievedDeletedItemTimestamp).LastRetrievedTimestamp;
        }

        public DateTime GetLastRetrievedSentItemTimestamp(string emailAddress)
        {
            return GetLastRetrieved(emailAddress, lastRetrievedSentItemTimestamp).LastRetrievedTimestamp;
        }

        /// <summary>
        /// mailboxType must be exactly "deleted" or "sent", case-sensitive, and anything else
        /// throws ArgumentException before state changes. Each call saves the mailbox's state, even
        /// when the tracker ignored the timestamp.
        /// </summary>
        public void SetLastRetrievedTimestamp(string mailboxType, string emailAddress, DateTime timestamp, string id)
        {
          LastSyncedItemTimestamp timestampValue;
          if (mailboxType == "deleted")
          {
            timestampValue = GetLastRetrieved(emailAddress, lastRetrievedDeletedItemTimestamp);
          }
          else if (mailboxType == "sent")
          {
            timestampValue = GetLastRetrieved(emailAddress, lastRetrievedSentItemTimestamp);
          }
          else
          {
            throw new ArgumentException();
          }

          timestampValue.SetLastRetrievedTimestamp(timestamp, id);

          SaveTimestamps(emailAddress);
        }
    }
}
