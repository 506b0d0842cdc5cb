/*
 * Reads, upserts and deletes entry-point rows in telvaro.meetingparticipantentrypoint, where each
 * row is keyed by a meeting id and a participant alias. The row with an empty alias is the
 * meeting's truth row, and both save methods write it, with or without one participant row. Saves
 * use PostgreSQL INSERT ... ON CONFLICT on that key, so a repeated save overwrites the stored
 * values and stamps updated instead of adding a row. Each public method opens its own connection
 * from the factory.
 */
using Dapper;

using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Models.Core.MeetingEntryPointMerging;

namespace DorviLia.Appliance.Core.Library.Database;

public class MeetingParticipantEntrypointRepository
{
    private readonly IDbConnectionFactory _dbConnectionFactory;

    public MeetingParticipantEntrypointRepository(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Removes a single row by meeting and alias; an empty alias matches the truth row.
    /// </summary>
    private static readonly string _sqlDeleteParticipantInMeeting = 
        @"  DELETE 
    FROM telvaro.meetingparticipantentrypoint
   WHERE meeting_autoid = @meeting_autoid
     AND participantalias = @participantalias";

    /// <summary>
    /// Selects every row of the meeting, truth row included.
    /// </summary>
    private static readonly string _sqlGetAllRowsForMeeting =
        @"  SELECT meeting_autoid, participantalias, url, meetingid, meetingpassword, uri, videoconferenceid, videoconferencepassword, dorviliatokenuri, basicmeetingtype, additionaldata
    FROM telvaro.meetingparticipantentrypoint
   WHERE meeting_autoid = @meeting_autoid";

    public List<MeetingParticipantEntryPoint> GetMeetingEntryPoints(Guid coremeetingId)
    {
        using var db = _dbConnectionFactory.GetDbConnection();

        // Returns an empty list when the meeting has no rows.
        return db.Query<MeetingParticipantEntryPoint>(_sqlGetAllRowsForMeeting, new { meeting_autoid = coremeetingId }).ToList();
    }

    private static readonly string _sqlGetTruthForMeeting =
        @$" SELECT meeting_autoid, participantalias, url, meetingid, meetingpassword, uri, videoconferenceid, videoconferencepassword, dorviliatokenuri, basicmeetingtype, additionaldata
   FROM telvaro.meetingparticipantentrypoint
  WHERE meeting_autoid = @coremeetingId
    AND participantalias = {MeetingParticipantEntryPoint.MeetingTruthParticipantAlias}";

    /// <summary>
    /// Example: NOT_SET is stored as LocalMeeting and any other value passes through unchanged, so
    /// the save methods never write NOT_SET to the table.
    /// </summary>
    private BasicmeetingtypeEnum GetBasicmeetingtype(
        BasicmeetingtypeEnum meetingType)
    {
        if (meetingType == BasicmeetingtypeEnum.NOT_SET)
        {
            return BasicmeetingtypeEnum.LocalMeeting;
        }

        return meetingType;
    }

    /// <summary>
    /// One statement writes two rows: the truth row with alias '' from the truth-prefixed
    /// parameters, and the participant row. On a key clash each row's data columns are replaced by
    /// the incoming values and updated is set to now(); additionaldata is cast to jsonb on both
    /// insert and update.
    /// </summary>
    private static readonly string _sqlSaveTruthAndSinglePariticpant =
        @" INSERT INTO telvaro.meetingparticipantentrypoint
            (meeting_autoid, participantalias, uri, videoconferenceid, videoconferencepassword, url, meetingid, meetingpassword, dorviliatokenuri, basicmeetingtype, additionaldata)
     VALUES (@meeting_autoid, '', @truthuri, @truthvideoconferenceid, @truthvideoconferencepassword, @truthurl, @truthmeetingid, @truthmeetingpassword, @truthdorviliatokenuri, @truthbasicmeetingtype, @truthadditionaldata::jsonb),
            (@meeting_autoid, @participantalias, @uri, @videoconferenceid, @videoconferencepassword, @url, @meetingid, @meetingpassword, @dorviliatokenuri, @basicmeetingtype, @additionaldata::jsonb)
 ON CONFLICT (meeting_autoid, participantalias)
 DO UPDATE SET uri = excluded.uri, 
               videoconferenceid = excluded.videoconferenceid,
               videoconferencepassword = excluded.videoconferencepassword,
               url = excluded.url,
               meetingid = excluded.meetingid,
               meetingpassword = excluded.meetingpassword,
               dorviliatokenuri = excluded.dorviliatokenuri,
               basicmeetingtype = excluded.basicmeetingtype,
               additionaldata = excluded.additionaldata::jsonb,
               updated = now();";

    public void SaveTruthAndParticipant(
        MeetingParticipantEntryPoint truth,
        MeetingParticipantEntryPoint participantEntryPoint)
    {
        // Both rows are written in one statement, so either both are stored or neither is.
        using var db = _dbConnectionFactory.GetDbConnection();

        // The truth values get a truth prefix because both rows share one parameter object;
        // meeting_autoid comes from truth only, so the participant's own meeting id is not used.
        db.Execute(_sqlSaveTruthAndSinglePariticpant, 
            new
            {
                truth.meeting_autoid,
                truthuri = truth.uri,
                truthvideoconferenceid = truth.videoconferenceid,
                truthvideoconferencepassword = truth.videoconferencepassword,
                truthurl = truth.url,
                truthmeetingid = truth.meetingid,
                truthmeetingpassword = truth.meetingpassword,
                truthdorviliatokenuri = truth.dorviliatokenuri,
                truthbasicmeetingtype = GetBasicmeetingtype(truth.basicmeetingtype),
                truthadditionaldata = truth.additionaldata,
                participantEntryPoint.participantalias,
                participantEntryPoint.uri,
                participantEntryPoint.videoconferenceid,
                participantEntryPoint.videoconferencepassword,
                participantEntryPoint.url,
                participantEntryPoint.meetingid,
                participantEntryPoint.meetingpassword,
                participantEntryPoint.dorviliatokenuri,
                basicmeetingtype = GetBasicmeetingtype(participantEntryPoint.basicmeetingtype),
                participantEntryPoint.additionaldata,
            });
    }

    /// <summary>
    /// Same upsert as above, limited to the truth row; here additionaldata keeps its plain name
    /// because no second row shares the parameter object.
    /// </summary>
    private static readonly string _sqlSaveMeetingTruthOnly =
        @" INSERT INTO telvaro.meetingparticipantentrypoint
            (meeting_autoid, participantalias, uri, videoconferenceid, videoconferencepassword, url, meetingid, meetingpassword, dorviliatokenuri, basicmeetingtype, additionaldata)
     VALUES (@meeting_autoid, '', @truthuri, @truthvideoconferenceid, @truthvideoconferencepassword, @truthurl, @truthmeetingid, @truthmeetingpassword, @truthdorviliatokenuri, @truthbasicmeetingtype, @additionaldata::jsonb)
 ON CONFLICT (meeting_autoid, participantalias)
 DO UPDATE SET uri = excluded.uri, 
               videoconferenceid = excluded.videoconferenceid,
               videoconferencepassword = excluded.videoconferencepassword,
               url = excluded.url,
               meetingid = excluded.meetingid,
               meetingpassword = excluded.meetingpassword,
               dorviliatokenuri = excluded.dorviliatokenuri,
               basicmeetingtype = excluded.basicmeetingtype,
               additionaldata = excluded.additionaldata::jsonb,
               updated=now();";

    public void SaveTruth(
        MeetingParticipantEntryPoint truth)
    {
        using var db = _dbConnectionFactory.GetDbConnection();

        db.Execute(_sqlSaveMeetingTruthOnly,
            new
            {
                truth.meeting_autoid,
                truthuri = truth.uri,
                truthvideoconferenceid = truth.videoconferenceid,
                truthvideoconferencepassword = truth.videoconferencepassword,
                truthurl = truth.url,
                truthmeetingid = truth.meetingid,
                truthmeetingpassword = truth.meetingpassword,
                truthdorviliatokenuri = truth.dorviliatokenuri,
                truthbasicmeetingtype = GetBasicmeetingtype(truth.basicmeetingtype),
                truth.additionaldata
            });
    }

    /// <summary>
    /// The row is deleted by the meeting id and alias as given; nothing happens if no row matches,
    /// and the affected-row count from Execute is discarded.
    /// </summary>
    public void DeleteParticipantEntrypoint(
        Guid coremeetingId,
        string participantAlias)
    {
        using var db = _dbConnectionFactory.GetDbConnection();

        db.Execute(_sqlDeleteParticipantInMeeting,
            new
            {
                meeting_autoid = coremeetingId,
                participantalias = participantAlias
            });
    }
}
