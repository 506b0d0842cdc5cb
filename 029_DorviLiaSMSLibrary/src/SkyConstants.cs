/*
 * Holds the Google API scopes the library requests: sending Gmail, calendar and calendar events,
 * and read-only directory resource calendars.
 */
using Google.Apis.Calendar.v3;
using Google.Apis.Gmail.v1;
using System.Collections.Generic;

namespace DorviLia.SMS.Library
{
    public class SkyConstants
    {
        public const string GoogleAppName = "Synergy JOIN";

        public static readonly string[] GoogleScopes = { GmailService.Scope.GmailSend, CalendarService.Scope.Calendar, CalendarService.Scope.CalendarEvents, Google.Apis.Admin.Directory.directory_v1.DirectoryService.Scope.AdminDirectoryResourceCalendarReadonly };

        /// <summary>
        /// Labels the same four scopes by a short name for lookup; keys are case-sensitive because
        /// the default comparer is used.
        /// </summary>
        public static readonly Dictionary<string, string> KeyValueScopes = new Dictionary<string, string>()
        {
            { "Gmail", GmailService.Scope.GmailSend},
            { "Calendar", CalendarService.Scope.Calendar},
            { "CalendarEvents", CalendarService.Scope.CalendarEvents},
            { "Directory", Google.Apis.Admin.Directory.directory_v1.DirectoryService.Scope.AdminDirectoryResourceCalendarReadonly},
        };
    }
}
