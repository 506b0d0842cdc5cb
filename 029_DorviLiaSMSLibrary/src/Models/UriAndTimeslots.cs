/*
 * Tracks which meetings occupy each dial URI and for what window, keyed by URI ignoring case.
 * Windows are stored padded by the configured StartBuffer before and EndBuffer after, so readers
 * of Slots see buffered times. AddUri registers an entry, UpdateTimeSlot re-times an existing one,
 * and RemoveTimeSlot deletes one and drops the URI once it is empty. Each method catches and logs
 * exceptions instead of throwing.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;

namespace DorviLia.SMS.Library.Models
{
    public class UriAndTimeslot
    {
        public string MeetingUniqueId { get; set; }
        public string Uri { get; set; }
        public System.DateTime DateFrom { get; set; }
        public System.DateTime DateTo { get; set; }

        public UriAndTimeslot(string meetingUniqueId, string uri, DateTime dateFrom, DateTime dateTo)
        {
            MeetingUniqueId = meetingUniqueId;
            // Stored lowercased, so a null uri throws here.
            Uri = uri.ToLower();
            DateFrom = dateFrom;
            DateTo = dateTo;
        }
    }

    public class UriAndTimeslots
    {
        private readonly ILogger<UriAndTimeslots> _logger;
        public readonly Dictionary<string, List<UriAndTimeslot>> Slots;
        private readonly ApplicationSettings _ApplicationSettings;
        private readonly Random random;

        public UriAndTimeslots(ILogger<UriAndTimeslots> logger, ApplicationSettings settings)
        {
            _logger = logger;
            _ApplicationSettings = settings;
            // Keys ignore case, so URIs differing only in case share one list.
            Slots = new Dictionary<string, List<UriAndTimeslot>>(StringComparer.OrdinalIgnoreCase);
            random = new System.Random();
        }

        /// <summary>
        /// Creates the list for a URI on first use. Entries for the same meeting are not checked
        /// for duplicates, so adding twice stores two. Example: StartBuffer 10, EndBuffer 5 and a
        /// meeting from 10:00 to 11:00 are stored as 09:50 to 11:05.
        /// </summary>
        public void AddUri(string uri, string meetingUniqueId, DateTime startTime, DateTime endTime)
        {
            try
            {
                List<UriAndTimeslot> slotList;
                if (!Slots.TryGetValue(uri, out slotList))
                {
                    slotList = new List<UriAndTimeslot>();
                    Slots.Add(uri, slotList);
                }
                slotList.Add(new UriAndTimeslot(meetingUniqueId, uri, startTime.AddMinutes(_ApplicationSettings.StartBuffer * -1), endTime.AddMinutes(_ApplicationSettings.EndBuffer)));
            }
            catch (System.Exception ex)
            {
                _logger.JalviviaError(ex);
            }
        }

        /// <summary>
        /// Returns true when the URI is unknown, meaning nothing to update, or when the meeting's
        /// entry was re-timed with the same buffers as AddUri. Returns false when the URI exists
        /// without an entry for that meeting, or on an exception.
        /// </summary>
        public bool UpdateTimeSlot(string uri, string meetingUniqueId, DateTime startTime, DateTime endTime)
        {
            try
            {
                if (!Slots.ContainsKey(uri))
                {
                    return true;
                }
                else
                {
                    var uriTimeslot = Slots[uri].Find(x => x.MeetingUniqueId == meetingUniqueId);
                    if (uriTimeslot != null)
                    {
                        uriTimeslot.DateFrom = startTime.AddMinutes(_ApplicationSettings.StartBuffer * -1);
                        uriTimeslot.DateTo = endTime.AddMinutes(_ApplicationSettings.EndBuffer);
                    }
                    else
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns early on a blank uri or id. Only the first entry with the meeting id is removed,
        /// and the URI key is removed once its list is empty, so emptied URIs disappear from Slots.
        /// </summary>
        public void RemoveTimeSlot(string uri, string meetingUniqueId)
        {
            try
            {
                if (Slots == null || string.IsNullOrWhiteSpace(uri) || string.IsNullOrWhiteSpace(meetingUniqueId))
                {
                    return;
                }

                if (!Slots.ContainsKey(uri))
                {
                    return;
                }

                var uriTimeslot = Slots[uri].Find(x => x.MeetingUniqueId == meetingUniqueId);
                if (uriTimeslot != null)
                {
                    Slots[uri].Remove(uriTimeslot);
                }

                if (Slots[uri] != null && Slots[uri].Count == 0)
                {
                    Slots.Remove(uri);
                }

            }
            catch (System.Exception ex)
            {
                _logger.JalviviaError(ex);
            }
        }
    }
}
