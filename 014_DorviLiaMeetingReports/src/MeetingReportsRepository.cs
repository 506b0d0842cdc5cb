/*
 * Turns parsed legacy calendar entries into rows for the report tables for meetings, participants
 * and invitees, and reads those tables back. UpdateMeetingTable flattens each entry into three
 * lists of dictionaries keyed by column name. It passes each list to BulkInserter with its table
 * definition from ReportsDatabase, in the order meetings, participants, invitees.
 * UpdateMeetingTable_old writes the same data row by row over one Dapper connection, first mapping
 * each entry into a CalendarMeeting. In both paths, child rows point to their meeting through the
 * entry's Id, stored as calendarmeetingid. Each read method opens its own connection from the
 * injected factory and returns every row of one table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.MeetingReports.Models;
using static DorviLia.MeetingReports.Models.ReportsDatabase;
using ILogger = Microsoft.Extensions.Logging.ILogger;


namespace DorviLia.MeetingReports;

/// <summary>
/// This is the class to be used when accessing and updating the Reports database tables. 
/// </summary>
public class MeetingReportsRepository(IDbConnectionFactory dbConnectionFactory, ILogger<MeetingReportsRepository> logger)
    : IRepositoryMeetingReports
{
    /// <summary>
    /// Builds all rows in memory first and writes them only after the loop, so one bulk call per
    /// table covers the whole batch handed over by the worker.
    /// </summary>
    public void UpdateMeetingTable(List<LegacyArchiveContent> legacyContentRows)
    {

        // Each list holds one dictionary per target row; the keys match the column names used in
        // the insert statements of UpdateMeetingTable_old, plus isprivate for meetings and
        // needsgateway and gatewayid for participants.
        var meetingDicts = new List<Dictionary<string, object?>>();
        var participantDicts = new List<Dictionary<string, object?>>();
        var inviteesDicts = new List<Dictionary<string, object?>>();
        foreach (var cm in legacyContentRows)
        {
            // An entry without a filename adds no meeting, participants or invitees at all.
            if (string.IsNullOrWhiteSpace(cm?.Filename)) continue;

            // Prefers the gateway dial URI and falls back to the plain URI. For example,
            // GatewayCommonDialUri null and URI "sip:a" gives "sip:a"; if both are null the column
            // gets an empty string.
            var meetingUri = cm.GatewayCommonDialUri ?? cm.URI ?? string.Empty;

            // Missing text becomes an empty string and missing numeric codes become -1, so these
            // columns get a placeholder rather than null. Start and end times stay null when
            // Meeting is null. The report's own created and modified columns get the current UTC
            // time, and the legacy dates come from the archive row, converted to UTC.
            meetingDicts.Add(new Dictionary<string, object?>
            {
                ["meetingid"] = cm.Id,
                ["hash"] = cm.Hash ?? string.Empty,
                ["fullpath"] = cm.FullPath ?? string.Empty,
                ["filename"] = cm.Filename,
                ["uri"] = meetingUri,
                ["url"] = cm.URL ?? string.Empty,
                ["MeetingTitle"] = cm.MeetingTitle ?? string.Empty,

                ["subject"] = cm.Meeting?.Subject ?? string.Empty,
                ["starttime"] = cm.Meeting?.Starttime.ToUniversalTime(),
                ["endtime"] = cm.Meeting?.Endtime.ToUniversalTime(),
                ["Location"] = cm.Meeting.Location ?? string.Empty,

                ["IsRecurring"] = cm.Meeting.IsRecurring,
                ["CalendarOrigin"] = cm.Meeting.CalendarOrigin ?? -1,
                ["OrganizerDomain"] = cm.Meeting.OrganizerDomain ?? string.Empty,
                ["organizer_email"] = cm.Meeting.Organizer_Email ?? string.Empty,
                ["organizer_lastname"] = cm.Meeting.Organizer_Lastname ?? string.Empty,
                ["organizer_firstname"] = cm.Meeting.Organizer_Firstname ?? string.Empty,
                ["IsOrganizerExternal"] = cm.Meeting.IsOrganizerExternal,
                ["cleanGlobalObjectId"] = cm.Meeting.CleanGlobalObjectId ?? string.Empty,
                ["RecurringInstanceIndex"] = cm.Meeting.RecurringInstanceIndex ?? -1,
                ["AppointmentSequenceNumber"] = cm.Meeting.AppointmentSequenceNumber,
                ["isprivate"] = cm.Meeting.isPrivate,

                ["createddate"] = DateTime.UtcNow,
                ["modifieddate"] = DateTime.UtcNow,
                ["legacycreateddate"] = cm?.Created.ToUniversalTime(),
                ["legacymodifieddate"] = cm?.Modified.ToUniversalTime(),
                ["meetingtype"] = cm?.BasicMeetingType ?? 0
            });

            // Participants are keyed to the meeting by cm.Id and need a non-blank uniqueId; others
            // are dropped.
            if (cm?.Participants != null)
            {
                foreach (var participant in cm?.Participants)
                {
                    // The uniqueId check runs before the row is built, so the empty-string
                    // fallback for resourceId is never reached.
                    if (string.IsNullOrWhiteSpace(participant.uniqueId)) continue;
                    participantDicts.Add(new Dictionary<string, object?>
                    {
                        ["calendarmeetingid"] = cm.Id,
                        ["resourceId"] = participant.uniqueId ?? string.Empty,
                        ["displayName"] = participant.DisplayName ?? string.Empty,
                        ["emailAddress"] = participant.EmailAddress ?? string.Empty,
                        ["startTime"] = participant.StartTime.ToUniversalTime(),
                        ["endtime"] = participant.EndTime!.Value.ToUniversalTime(),
                        ["roomsize"] = participant.RoomSize ?? -1,
                        ["needsgateway"] = participant.NeedsGateway,
                        ["gatewayid"] = participant.GatewayId ?? string.Empty,
                        ["createddate"] = DateTime.UtcNow,
                        ["modifieddate"] = DateTime.UtcNow
                    });
                }
            }

            // Invitees need a non-blank address, which is stored as-is in the email column; the
            // name falls back to an empty string.
            if (cm.Invitees != null)
            {
                foreach (var item in cm.Invitees)
                {
                    // For example, an invitee with Address " " is skipped even if it has a name.
                    if (string.IsNullOrWhiteSpace(item.Address)) continue;

                    inviteesDicts.Add(new Dictionary<string, object?>
                    {
                        ["calendarmeetingid"] = cm.Id,
                        ["fullname"] = item.Name ?? string.Empty,
                        ["email"] = item.Address,
                        ["isorganizer"] = item.IsOrganizer,
                        ["isconfiguredroom"] = item.IsConfiguredRoom,
                        ["createddate"] = DateTime.UtcNow,
                        ["modifieddate"] = DateTime.UtcNow
                    });
                }
            }
        }


        // The meetings list is written before the participant and invitee lists that refer to it
        // by calendarmeetingid.
        BulkInserter.BulkInsert(dbConnectionFactory, meetingDicts, GetMeetingTableDefinition, logger);
        BulkInserter.BulkInsert(dbConnectionFactory, participantDicts, GetParticipantsTableDefinition, logger);
        BulkInserter.BulkInsert(dbConnectionFactory, inviteesDicts, GetInviteesTableDefinition, logger);
    }

    /// <summary>
    /// Uses one connection for every insert, in the order meeting, then its participants, then its
    /// invitees, entry by entry.
    /// </summary>
    public void UpdateMeetingTable_old(List<LegacyArchiveContent> legacyContentRows)
    {
        using var db = dbConnectionFactory.GetDbConnection();
        // If a meeting with the same meetingid is already stored, that row is left unchanged; the
        // participant and invitee statements have no such clause and are still run for it.
        const string sqlInsertMeeting =
            @"insert into synergyreports.calendarmeeting
    (meetingid, hash, fullpath, filename, uri, url ,MeetingTitle, subject, starttime, endtime, Location, IsRecurring,
     CalendarOrigin, OrganizerDomain, organizer_email, organizer_lastname,
     organizer_firstname, IsOrganizerExternal, cleanGlobalObjectId, RecurringInstanceIndex, AppointmentSequenceNumber,
     createddate, modifieddate, legacycreateddate, legacymodifieddate, meetingtype)
    VALUES
    (@meetingid, @hash, @fullpath, @filename, @uri, @url, @MeetingTitle, @subject, @starttime, @endtime, @Location, @IsRecurring,
     @CalendarOrigin, @OrganizerDomain, @organizer_email, @organizer_lastname,
      @organizer_firstname, @IsOrganizerExternal, @cleanGlobalObjectId, @RecurringInstanceIndex, @AppointmentSequenceNumber,
     now(), now(), @legacycreateddate, @legacymodifieddate, @meetingtype)
      on conflict (meetingid) do nothing";

        // Only the listed columns are set here; needsgateway and gatewayid, which the bulk path
        // fills in, are not part of this statement.
        const string sqlInsertParticipant =
            @"insert into synergyreports.participants
    (calendarmeetingid, resourceid, displayname, emailAddress, roomsize, starttime, endtime, createddate, modifieddate)
    VALUES
    (@calendarmeetingid, @resourceid, @displayname, @emailAddress, @roomsize, @starttime, @endtime, now(), now())
    ";

        const string sqlInsertInvitees =
            @"insert into synergyreports.invitees
    (calendarmeetingid, email, fullname, IsOrganizer, IsConfiguredRoom, createddate, modifieddate)
    VALUES
    (@calendarmeetingid, @email, @fullname, @IsOrganizer, @IsConfiguredRoom, now(), now())
    ";

        foreach (var row in legacyContentRows)
        {
            if (string.IsNullOrWhiteSpace(row.Filename)) continue;
            // Entries whose Meeting is null map to null and are skipped together with their
            // participants and invitees.
            var calendarMeeting = MapCalendarMeeting(row);
            if (calendarMeeting == null) continue;

            db.Query(sqlInsertMeeting, calendarMeeting);

            ParticipantInsert(row, calendarMeeting.meetingid, db, sqlInsertParticipant);

            InviteesInsert(row, calendarMeeting.meetingid, db, sqlInsertInvitees);
        }
    }

    /// <summary>
    /// Copies the file-level fields straight from the entry and the calendar fields from its
    /// Meeting, converting start and end times to UTC. Unlike the bulk path, it keeps nulls as
    /// nulls instead of using empty strings or -1.
    /// </summary>
    private static CalendarMeeting? MapCalendarMeeting(LegacyArchiveContent row)
    {
        if (row.Meeting == null) return null;

        var calendarMeeting = new CalendarMeeting
        {
            meetingid = row.Id,
            Hash = row.Hash,
            FullPath = row.FullPath,
            Filename = row.Filename,
            URI = row.URI,
            URL = row.URL,
            MeetingTitle = row.MeetingTitle
        };

        calendarMeeting.Subject = row.Meeting?.Subject;
        calendarMeeting.Starttime = row.Meeting.Starttime.ToUniversalTime();
        calendarMeeting.Endtime = row.Meeting.Endtime.ToUniversalTime();
        calendarMeeting.Location = row.Meeting?.Location;
        calendarMeeting.IsRecurring = row.Meeting?.IsRecurring ?? false;
        calendarMeeting.CalendarOrigin = row.Meeting?.CalendarOrigin;
        calendarMeeting.OrganizerDomain = row.Meeting?.OrganizerDomain;
        calendarMeeting.organizer_email = row.Meeting?.Organizer_Email;
        calendarMeeting.Organizer_firstName = row.Meeting?.Organizer_Firstname;
        calendarMeeting.Organizer_lastName = row.Meeting?.Organizer_Lastname;
        calendarMeeting.IsOrganizerExternal = row.Meeting.IsOrganizerExternal;
        calendarMeeting.CleanGlobalObjectId = row.Meeting?.CleanGlobalObjectId;
        calendarMeeting.RecurringInstanceIndex = row.Meeting?.RecurringInstanceIndex;
        calendarMeeting.AppointmentSequenceNumber = row.Meeting.AppointmentSequenceNumber;
        // Entries without BasicMeetingType get meeting type 0, as in the bulk path.
        calendarMeeting.MeetingType = row?.BasicMeetingType ?? 0;

        return calendarMeeting;
    }

    /// <summary>
    /// Inserts one row per invitee with a non-blank address, reusing the caller's open connection
    /// and SQL text.
    /// </summary>
    private void InviteesInsert(LegacyArchiveContent row, [param: DisallowNull] Guid meetingId, System.Data.IDbConnection db, string sqlInsertParticpant)
    {
        if (row?.Invitees != null)
        {
            foreach (var invitee in row.Invitees)
            {
                if (string.IsNullOrWhiteSpace(invitee.Address)) continue;

                var meetingItem = new CalendarMeeting.MeetingInvitee
                {
                    CalendarMeetingId = meetingId,
                    FullName = invitee.Name,
                    Email = invitee.Address,
                    IsOrganizer = invitee.IsOrganizer,
                    IsConfiguredRoom = invitee.IsConfiguredRoom
                };
                // Execute returns the number of affected rows; any value other than 1 is only
                // logged, and the loop goes on with the next invitee.
                var count = db.Execute(sqlInsertParticpant, meetingItem);
                if (count != 1)
                {
                    logger.JalviviaInformation($"insert failed. updated rows {count}");
                }
            }
        }
    }

    /// <summary>
    /// Inserts one row per participant with a non-blank uniqueId; start and end times are passed as
    /// given, without the UTC conversion done in the bulk path.
    /// </summary>
    private void ParticipantInsert(LegacyArchiveContent row, [param: DisallowNull] Guid meetingId,
        System.Data.IDbConnection db, string sqlInsertResource)
    {
        if (row?.Participants != null)
        {
            foreach (var resource in row.Participants)
            {
                if (string.IsNullOrWhiteSpace(resource.uniqueId)) continue;

                var meetingResource = new CalendarMeeting.MeetingParticipant
                {
                    CalendarMeetingId = meetingId,
                    ResourceId = resource?.uniqueId,
                    DisplayName = resource?.DisplayName,
                    RoomSize = resource?.RoomSize,
                    StartTime = resource?.StartTime,
                    EndTime = resource?.EndTime,
                    EmailAddress = resource?.EmailAddress!
                };

                // As for invitees, a count other than 1 is logged and does not stop the loop.
                var count = db.Execute(sqlInsertResource, meetingResource);
                if (count != 1)
                {
                    logger.JalviviaInformation($" CalendarMeetingResource insert failed. updated rows {count}");
                }
            }
        }
    }

    /// <summary>
    /// Dapper's Query buffers results by default, so the rows are already read when the using block
    /// disposes the connection.
    /// </summary>
    public IEnumerable<CalendarMeeting> GetAllMeetings()
    {
        string sql =
            @"SELECT meetingid, hash, fullpath, filename, uri, url ,MeetingTitle, subject, starttime, endtime,
                    Location, IsRecurring, CalendarOrigin, OrganizerDomain, organizer_email, organizer_lastname,
                    organizer_firstname,IsOrganizerExternal,cleanGlobalObjectId, RecurringInstanceIndex, AppointmentSequenceNumber,
                    isprivate, createddate, modifieddate, legacycreateddate, legacymodifieddate, meetingtype
                  FROM synergyreports.calendarmeeting";
        using (var db = dbConnectionFactory.GetDbConnection())
        {
            var allcalendarMeetings = db.Query<CalendarMeeting>(sql);
            return allcalendarMeetings;
        }
    }

    /// <summary>
    /// Reads every invitee row of every meeting, with no filter.
    /// </summary>
    public IEnumerable<CalendarMeeting.MeetingInvitee> GetAllInvitees()
    {
        string sql =
           @"select calendarmeetingid, email,fullname, IsOrganizer,IsConfiguredRoom,  createddate, modifieddate from synergyreports.invitees";
        using var db = dbConnectionFactory.GetDbConnection();
        var allInvitees = db.Query<CalendarMeeting.MeetingInvitee>(sql);

        return allInvitees;
    }

    /// <summary>
    /// Reads every participant row, including the gateway columns that only the bulk insert path
    /// fills in.
    /// </summary>
    public IEnumerable<CalendarMeeting.MeetingParticipant> GetAllParticipants()
    {
        string sql =
           @"select calendarmeetingid, resourceid, displayname, emailAddress, roomsize, starttime, endtime, needsgateway, gatewayid, createddate, modifieddate from synergyreports.participants";
        using var db = dbConnectionFactory.GetDbConnection();
        var all = db.Query<CalendarMeeting.MeetingParticipant>(sql);

        return all;
    }
}
