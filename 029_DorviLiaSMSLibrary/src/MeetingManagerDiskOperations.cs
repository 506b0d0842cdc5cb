/*
 * Assigns a ScheduledMeeting its Filename once, from the meeting's calendar origin, and leaves a
 * Filename that is already set untouched. Exchange Web Services meetings use the cleaned global
 * object id plus an instance suffix. Exchange Graph meetings use NativeID as is. Google meetings
 * join the cleaned id with the iCalUid, either raw or as a SHA-256 hash depending on StigHelper.
 * Any other origin throws, so no Filename is set.
 */
using DorviLia.Core.Library.Models;
using DorviLia.SMS.Library.Models;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorviLia.SMS.Library
{
    public class MeetingManagerDiskOperations
    {
        /// <summary>
        /// Deletes every character that is not an ASCII letter, digit or underscore; for example
        /// "a-b+c=" becomes "abc".
        /// </summary>
        public static string RemoveAlphaNumericCharacters(string cleanGlobalObjectId)
        {
            return Regex.Replace(cleanGlobalObjectId, @"[^a-zA-Z0-9_]", "");
        }

        public static void PopulateFilename(ScheduledMeeting scheduledMeeting)
        {
            // Returning early keeps a derived name stable across calls, which matters because the
            // recurring case below includes a random part.
            if (!string.IsNullOrEmpty(scheduledMeeting.Filename)) {
                return;
            }

            string filename;

            switch (scheduledMeeting.meeting.CalendarOrigin)
            {
                case Core.Library.Models.APIMeeting.CalendarOriginType.ExchangeWebservice:
                    filename = scheduledMeeting.meeting.cleanGlobalObjectId;
                    filename = RemoveAlphaNumericCharacters(filename);
                    // A recurring meeting of variant EVERY_OCCURRENCE gets a random suffix from
                    // 1000 to 99999 (the upper bound is exclusive), such as "_48213"; any other
                    // meeting with instance index 3 gets "_3", and index 0 gets no suffix.
                    if (scheduledMeeting.meeting.IsRecurring && scheduledMeeting.meeting.MeetingVariant == MeetingVariantType.EVERY_OCCURRENCE)
                    {
                        filename += "_" + Random.Shared.Next(1000, 100000);
                    }
                    else if (scheduledMeeting.meeting.RecurringInstanceIndex > 0)
                    {
                        filename += "_" + scheduledMeeting.meeting.RecurringInstanceIndex;
                    }
                    break;
                case Core.Library.Models.APIMeeting.CalendarOriginType.ExchangeGraph:
                    // NativeID does not pass through RemoveAlphaNumericCharacters, so its
                    // characters reach the filename unchanged.
                    filename = scheduledMeeting.meeting.NativeID!;       // ExchangeGraph always sets NativeID
                    break;
                case Core.Library.Models.APIMeeting.CalendarOriginType.Google:
                    filename = scheduledMeeting.meeting.cleanGlobalObjectId!;       // Google meetings always have cleanGlobalObjectId

                    // recurring Google Meetings have the same ID so we are just adding the iCalUid and creating a Hash out of it so that filename is the same for all recurring meetings
                    if (!string.IsNullOrEmpty(scheduledMeeting.meeting.iCalUid))
                    {
                        if (new StigHelper().IsStigModeEnabled())
                        {
                            filename += "_" + scheduledMeeting.meeting.iCalUid;
                        }
                        else
                        {
                            using (SHA256 sha256Hash = SHA256.Create())
                            {
                                // The Base64 form of the 32-byte digest is 44 characters and can
                                // contain '+', '/' and '=', which the cleanup at the end of this
                                // case strips; Encoding.ASCII turns any non-ASCII character of the
                                // iCalUid into '?' before hashing.
                                string hash = Convert.ToBase64String(sha256Hash.ComputeHash(Encoding.ASCII.GetBytes(scheduledMeeting.meeting.iCalUid)));
                                filename += "_" + hash;
                            }
                        }
                        
                    }

                    filename = RemoveAlphaNumericCharacters(filename);
                    break;
                default:
                    throw new Exception($"CalendarOriginType was not found - or was wrong on object, program cant go on. ({scheduledMeeting.meeting.CalendarOrigin})");
            }

            scheduledMeeting.Filename = filename;
        }

    }
    
}
