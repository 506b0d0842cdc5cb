/*
 * Answers EWS-style meeting requests from endpoints using meetings stored in the database.
 * GetIdList parses the request's time range as UTC and hands it to GetScheduledMeetings. That
 * method clamps and widens the window, loads the participant's meetings from
 * ScheduledMeetingRepository, and drops those whose per-participant times fall outside the window.
 * GetMeetingItem loads one meeting by id and builds its details through GetMeetingInfo, which
 * resolves the dial-in URI from the endpoint's connectivity preference; it then formats the times
 * as UTC strings.
 */
using Microsoft.Extensions.Logging;
using static DorviLia.Core.Library.Log.ModernLog.LoggerMethodnameExtensions;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorviLia.SMS.Library.EWSEmulator;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.SMS.Library.EWSEmulator
{
    public class JOINConnection
    {
        readonly ApplicationSettings applicationSettings;
        readonly ILogger<JOINConnection> logger;
        readonly ScheduledMeetingRepository scheduledMeetingRepository;
        readonly IConnectivityPreferenceChecker connectivityPreferenceChecker;
        readonly DialInUriResolver dialInUriResolver;

        public JOINConnection(ApplicationSettings applicationSettings, ILogger<JOINConnection> logger, ScheduledMeetingRepository scheduledMeetingRepository, IConnectivityPreferenceChecker connectivityPreferenceChecker, DialInUriResolver dialInUriResolver)
        {
            this.applicationSettings = applicationSettings;
            this.logger = logger;
            this.scheduledMeetingRepository = scheduledMeetingRepository;
            this.connectivityPreferenceChecker = connectivityPreferenceChecker;
            this.dialInUriResolver = dialInUriResolver;
        }

        /// <summary>
        /// Returns a list of ScheduledMeeting objects from the database based on the provided EWSAPIFindItemRequest transaction.
        /// </summary>
        public Task<List<ScheduledMeeting>> GetIdList(EWSAPIFindItemRequest transaction)
        {
            // A time string that cannot be parsed makes DateTime.Parse throw, and this method does
            // not catch it.
            DateTime start = GetDateTime(transaction.Request.PLCMStartTime);
            DateTime end = GetDateTime(transaction.Request.PLCMEndTime);
            return GetScheduledMeetings(transaction.Request.PLCMMeetingEmail, start, end, false);
        }

        /// <summary>
        /// Returns a list of ScheduledMeeting objects from the database that a participant is attending.
        /// </summary>
        public async Task<List<ScheduledMeeting>> GetScheduledMeetings(string email, DateTime start, DateTime end, bool loadCoreMeetings)
        {
            this.logger.JalviviaInformation($"Search db for meeting IDs for email: {email}\tfrom: {start}\t to: {end}");

            // The window is clamped to at most six hours back and one day ahead of now. For
            // example, a request from ten hours ago to three days ahead becomes six hours ago to
            // one day ahead.
            if (start < DateTime.UtcNow.AddHours(-6))
            {
                start = DateTime.UtcNow.AddHours(-6);
            }

            if (end > DateTime.UtcNow.AddDays(1))
            {
                end = DateTime.UtcNow.AddDays(1);
            }

            // The window is then widened: start moves earlier by EndBuffer minutes and end moves
            // later by StartBuffer minutes. With both buffers at 10, the example window runs from
            // six hours ten minutes ago to one day and ten minutes ahead.
            start = start.AddMinutes(-1 * applicationSettings.EndBuffer);
            end = end.AddMinutes(applicationSettings.StartBuffer);

            // This is reached when the requested start lies more than a day ahead, or the end more
            // than six hours back, by more than the buffers cover. It is thrown before the try
            // block, so it is not wrapped.
            if (end < start)
            {
                throw new ArgumentException("Start must be before End");
            }

            try
            {
                List<ScheduledMeeting> dbList = await scheduledMeetingRepository.GetScheduledMeetingsWithParticipantInTimeWindowAsync(email, start, end, loadCoreMeetings);

                // The repository result is narrowed again using each matching participant's own
                // start and end times, where those are set.
                dbList = dbList.Where(x => IsWithinParticipantStartStop(x, start, end, email)).ToList();

                this.logger.JalviviaInformation($"Received {dbList.Count} meetings");
                return dbList;
            }
            catch (Exception e)
            {
                this.logger.JalviviaError(e);
                // Any repository or filtering failure is logged and replaced by a generic
                // exception that does not carry the original as its inner exception.
                throw new Exception("Request for IDList from JOIN failed");
            }
        }

        /// <summary>
        /// determine if the meeting is within the participants start/stop time
        /// </summary>
        /// <returns>true if within the participants start/stop time</returns>
        private bool IsWithinParticipantStartStop(ScheduledMeeting meeting, DateTime start, DateTime end, string participant)
        {
            // A participant missing from the meeting, or one without both times, keeps the meeting
            // in the list.
            ScheduledParticipant? individual = meeting.participants.FirstOrDefault(x => x.EmailAddress.EqualsIgnoreCase(participant));
            DateTime? startMtg = individual?.StartTime;
            DateTime? endMtg = individual?.EndTime;

            if (!startMtg.HasValue || !endMtg.HasValue)
            {
                return true;
            }

            // Bounds are inclusive: a participant ending exactly at start, or starting exactly at
            // end, still counts as overlapping.
            if (endMtg < start || startMtg > end)
            {
                return false;
            }

            return true;
        }

        public async Task<OBTPMeetingInfo> GetMeetingInfo(ScheduledMeeting meeting, EndpointHardware endpoint, string alias)
        {
            ScheduledParticipant? participant = meeting.participants.FirstOrDefault(p => p.EmailAddress.EqualsIgnoreCase(alias));
            var connection = await this.connectivityPreferenceChecker.GetFirstAvailablePreferenceAsync(endpoint, meeting);
            string uri = await this.dialInUriResolver.ResolveAsync(meeting.URI, connection, endpoint, participant, meeting);

            // Per-participant times override the meeting's own when set; an alias that is not
            // among the participants gets the meeting times.
            DateTime startTime = participant?.StartTime ?? meeting.meeting.starttime;
            DateTime endTime = participant?.EndTime ?? meeting.meeting.endtime;

            // Buffers are configured in minutes and sent in seconds, so 5 becomes 300.
            int startBufferSeconds = applicationSettings.StartBuffer * 60;

            int endBufferSeconds;
            // For software type TC, compared case-insensitively via ToUpper, EndBuffer is passed
            // through unconverted, so 5 stays 5 rather than becoming 300. A null software type
            // takes the multiplied branch.
            if (endpoint.SoftwareType?.ToUpper() == "TC")
            {
                endBufferSeconds = applicationSettings.EndBuffer;
            }
            else
            {
                endBufferSeconds = applicationSettings.EndBuffer * 60;
            }

            return new OBTPMeetingInfo()
            {
                Id = meeting.Id.ToString(),
                Subject = meeting.meeting.subject,
                OrganizerName = meeting.meeting.organizer_firstname + " " + meeting.meeting.organizer_lastname,
                StartTime = startTime,
                StartTimeBuffer = startBufferSeconds,
                EndTime = endTime,
                EndTimeBuffer = endBufferSeconds,
                URI = uri
            };
        }

        /// <summary>
        /// Get the meeting item, created specifically for JoinMeeting requirements
        /// </summary>
        public async Task<EWSAPIGetItemRequest._Response?> GetMeetingItem(EWSAPIGetItemRequest transaction, EndpointHardware endpoint, string alias)
        {
            ScheduledMeeting meeting;
            try
            {
                meeting = await scheduledMeetingRepository.GetAsync(transaction.Request.ID);
            }
            catch (Exception)
            {
                this.logger.JalviviaError("The meeting with ID " + transaction.Request.ID + " may have been deleted and can not be fetched.");
                // The bare throw rethrows the original exception with its stack trace after
                // logging.
                throw;
            }

            OBTPMeetingInfo info = await GetMeetingInfo(meeting, endpoint, alias);

            string startTimeFormatted = BuildPlcmFormattedTimeFromDateTime(info.StartTime);
            string endTimeFormatted = BuildPlcmFormattedTimeFromDateTime(info.EndTime);

            return new EWSAPIGetItemRequest._Response(info.Id, startTimeFormatted, endTimeFormatted, info.OrganizerName, meeting.meeting.organizer_email, meeting.meeting.subject, info.URI, meeting.meeting.IsRecurring);
        }

        /// <summary>
        /// Get the DateTime from the string
        /// </summary>
        static DateTime GetDateTime(string date)
        {
            // AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal
            // converts one with an offset to UTC. The result therefore has Utc kind, and the final
            // ToUniversalTime leaves it unchanged.
            return DateTime.Parse(date, null, System.Globalization.DateTimeStyles.AdjustToUniversal
                                                    | System.Globalization.DateTimeStyles.AssumeUniversal).ToUniversalTime();
        }

        /// <summary>
        /// Format the DateTime to "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'" and adjust to Universal
        /// </summary>
        private static string BuildPlcmFormattedTimeFromDateTime(DateTime _date)
        {
            // Values of Local or Unspecified kind are treated as local time and shifted to UTC.
            // The quoted literals fix the separators, T and Z regardless of the current culture.
            var timeUTC = _date.ToUniversalTime();
            var strFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
            return timeUTC.ToString(strFormat);
        }
    }
}
