/*
 * Loads and saves core meetings in the telvaro schema with Dapper, on a connection the caller
 * supplies and owns. A read issues three statements for one meeting id: the meeting row, its
 * external identifiers and its truth-alias entry point. It then moves a VMR-type entry point into
 * VmrMeetingEntrypoint. A save with a known, stored AutoId updates the row and reconciles its
 * external identifiers against the stored copy. Otherwise it inserts a new row, takes the
 * database-generated AutoId and pushes it into the child objects. The SQL is kept as protected
 * constants so derived classes can reuse it.
 */
using System.Data;
using Dapper;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.MeetingEntryPointMerging;
using static DorviLia.Appliance.Core.Library.Models.Core.CoreMeetingHelper;

namespace DorviLia.Appliance.Core.Library.Database
{

    public class CoreMeetingRepositoryBase
    {
        /// <summary>
        /// The aliases share the two underlying values. A check against DeleteMissing is therefore
        /// also true for SaveAndDeleteRemoved and Isupdatingentiremeeting, and Keep behaves exactly
        /// as KeepMissing.
        /// </summary>
        public enum RelateddeletelogicEnum
        {
            DeleteMissing,
            KeepMissing,

            // Other names that 029's calendar back ends pass.
            SaveAndDeleteRemoved = DeleteMissing,
            Isupdatingentiremeeting = DeleteMissing,
            Keep = KeepMissing
        }
        /// <summary>
        /// Removes an identifier row only when meeting, source and identifier all match. When it is
        /// given a collection, Dapper runs it once per element.
        /// </summary>
        private static readonly string _sqlDeleteIdentifiers = @"  DELETE
    FROM telvaro.externalmeetingidentifier
   WHERE Meeting_AutoId = @Meeting_AutoId
     AND ExternalMeetingSource = @ExternalMeetingSource
     AND ExternalMeetingIdentifier = @ExternalMeetingIdentifier";

        #region sql strings
        /// <summary>
        /// AutoId is not in the column list, so the database generates it and RETURNING hands it
        /// back. Any AutoId already set on the object plays no part in the insert.
        /// </summary>
        protected const string sql_InsertNewMeeting =
        @"INSERT INTO telvaro.meeting
                (AppointmentIsAllDay,AppointmentMarkedPrivate,BasicMeetingType,Endtime,
                  isRemovedFromCalendar,MeetingTitle,RecordingId,RecordingPath,
                Starttime,StreamingPath,isOrganizerExternal, BasicMeetingTypeName)
        VALUES (@AppointmentIsAllDay,@AppointmentMarkedPrivate,@BasicMeetingType,@Endtime,
                  @isRemovedFromCalendar,@MeetingTitle,@RecordingId,@RecordingPath,
                @Starttime,@StreamingPath,@isOrganizerExternal, @BasicMeetingTypeName)
        RETURNING AutoId";

        /// <summary>
        /// The row is matched solely by AutoId, so an unknown AutoId updates nothing. Updated is
        /// stamped by the database rather than taken from the object.
        /// </summary>
        protected const string sql_UpdateMeeting =
        @"UPDATE telvaro.meeting
        SET AppointmentIsAllDay=@AppointmentIsAllDay,
        AppointmentMarkedPrivate=@AppointmentMarkedPrivate,
        BasicMeetingType=@BasicMeetingType,
        BasicMeetingTypeName=@BasicMeetingTypeName,
        Endtime=@Endtime,
        isOrganizerExternal=@isOrganizerExternal,
        isRemovedFromCalendar=@isRemovedFromCalendar,
        MeetingTitle=@MeetingTitle,
        RecordingId=@RecordingId,
        RecordingPath=@RecordingPath,
        Starttime=@Starttime,
        StreamingPath=@StreamingPath,
        Updated=now()
      WHERE AutoId=@AutoId";

        protected const string sql_DeleteMeetingByInternalIdentifier =
            @"DELETE FROM telvaro.meeting CASCADE WHERE autoid=@AutoId;";

        /// <summary>
        /// The conflict target covers all three columns. Re-sending an identifier already stored
        /// for the meeting only refreshes Updated instead of adding a duplicate row.
        /// </summary>
        protected const string sql_UpsertMeetingidentifiers =
        @" INSERT INTO telvaro.externalmeetingidentifier
            (ExternalMeetingIdentifier, ExternalMeetingSource, Meeting_AutoId)
          VALUES (@ExternalMeetingIdentifier,@ExternalMeetingSource,@Meeting_AutoId)
          ON CONFLICT ( ExternalMeetingIdentifier, ExternalMeetingSource, Meeting_AutoId) DO
          UPDATE SET Updated=now()";

        /// <summary>
        /// Finds meetings whose truth-alias entry point has the given URL and a non-null URI. The
        /// alias is a constant spliced into the text, while the URL stays a bound parameter.
        /// </summary>
        protected static readonly string _sqlSearchUrl =
$@"  SELECT m.autoid, m.starttime, m.endtime, mep.url url, mep.uri
   FROM telvaro.meeting m, telvaro.meetingparticipantentrypoint mep
  WHERE mep.meeting_autoid = m.autoid
    AND mep.url = @epUrl
    AND mep.uri is not null
    AND participantalias = '{MeetingParticipantEntryPoint.MeetingTruthParticipantAlias}';";


        /// <summary>
        /// Three statements whose result sets must be read in this order: meeting, external
        /// identifiers, then truth-alias entry point. The url and uri columns are renamed to
        /// MeetingUrl and VideoConferenceUri so Dapper can map them by name onto MeetingEntrypoint.
        /// </summary>
        private static readonly string sql_GetMeetingByInternalIdentifier =
            $@"   SELECT * FROM telvaro.meeting WHERE autoid=@autoid;
   SELECT * FROM telvaro.externalmeetingidentifier WHERE meeting_autoid=@autoid;
   SELECT meeting_autoid, participantalias, created, updated,
          url as MeetingUrl, meetingid, meetingpassword,
          uri as VideoConferenceUri, videoconferenceid, videoconferencepassword,
          dorviliatokenuri, basicmeetingtype, additionaldata
     FROM telvaro.meetingparticipantentrypoint
    WHERE meeting_autoid=@autoid
      AND participantalias = '{MeetingParticipantEntryPoint.MeetingTruthParticipantAlias}';";

        protected const string sql_GetMeetingByExternalIdentifier =
        @"SELECT meeting_autoid FROM telvaro.ExternalMeetingIdentifier WHERE externalmeetingsource=@meetingsource AND externalmeetingidentifier=@key";

        /// <summary>
        /// Extracts the URL key from the JSON content column as text (#&gt;&gt;), joins on
        /// scheduledmeetingid, and returns that value for the gateway with the given uri.
        /// </summary>
        protected const string sql_GetTeamsLinkFromVideoconferenceUri =
        @"SELECT url from synergyjoin.gateways JOIN (SELECT id, CONTENT#>>'{URL}' AS url FROM synergyjoin.legacydbstructure l)jointable on jointable.id = scheduledmeetingid WHERE uri=@uri";


        /// <summary>
        /// Returns the same three result sets as the single-meeting query, for every meeting whose
        /// starttime lies in the range. BETWEEN includes both ends.
        /// </summary>
        protected static readonly string sql_GetMeetingsByStartEnd =
        $@"  SELECT * FROM telvaro.meeting WHERE starttime BETWEEN @searchRangeStart AND @searchRangeEnd;
  SELECT * FROM telvaro.externalmeetingidentifier i, telvaro.meeting m WHERE i.meeting_autoid = m.autoid AND m.starttime BETWEEN @searchRangeStart AND @searchRangeEnd;
  SELECT  mep.meeting_autoid, mep.participantalias, mep.created, mep.updated,
          mep.url as MeetingUrl, mep.meetingid, mep.meetingpassword,
          mep.uri as VideoConferenceUri, mep.videoconferenceid, mep.videoconferencepassword,
          mep.dorviliatokenuri, mep.basicmeetingtype, mep.additionaldata
    FROM telvaro.meetingparticipantentrypoint mep, telvaro.meeting m
   WHERE m.starttime BETWEEN @searchRangeStart AND @searchRangeEnd
     AND mep.meeting_autoid = m.autoid
     AND mep.participantalias = '{MeetingParticipantEntryPoint.MeetingTruthParticipantAlias}';";
        #endregion

        /// <summary>
        /// An entry point of type OneTimeVMR or PreProvisionedVMR moves to VmrMeetingEntrypoint.
        /// MeetingEntrypoint gets an empty instance, and the meeting takes the entry point's type.
        /// A null entry point or any other type leaves the meeting unchanged.
        /// </summary>
        protected static void RestoreVmrMeetingEntrypoint(CoreMeeting meeting)
        {
            var mep = meeting.MeetingEntrypoint;
            if (mep?.Basicmeetingtype is Basicmeetingtype.BasicmeetingtypeEnum.OneTimeVMR
             or Basicmeetingtype.BasicmeetingtypeEnum.PreProvisionedVMR)
            {
                meeting.MeetingEntrypoint = new MeetingEntrypoint();
                meeting.VmrMeetingEntrypoint = mep;
                meeting.BasicMeetingType = mep.Basicmeetingtype;
            }
        }

        public CoreMeeting GetMeeting_bySynergykey(IDbConnection connection, Guid meetingAutoid )
        {
            var param = new { autoid = meetingAutoid };
            CoreMeeting meeting = null;
            // If no meeting row comes back, the other two result sets are never read, the reader
            // is disposed and the caller gets null.
            using var multi = connection.QueryMultiple(sql_GetMeetingByInternalIdentifier, param);

            meeting = multi.Read<CoreMeeting>().FirstOrDefault();
            if (meeting != null)
            {
                meeting.ExternalMeetingidentifiers= multi.Read< ExternalMeetingidentifier >().ToList();
                // Only the first entry point row is kept. With none, MeetingEntrypoint is null and
                // RestoreVmrMeetingEntrypoint leaves the meeting as read.
                meeting.MeetingEntrypoint = multi.Read<MeetingEntrypoint>().FirstOrDefault();
                RestoreVmrMeetingEntrypoint(meeting);
            }
            return meeting;
        }

        public async Task<CoreMeeting> GetMeeting_bySynergykeyAsync(IDbConnection connection, Guid meetingAutoid)
        {
            var param = new { autoid = meetingAutoid };
            CoreMeeting meeting = null;
            // Mirrors GetMeeting_bySynergykey step for step, awaiting the result sets in the order
            // the SQL emits them.
            using var multi = await connection.QueryMultipleAsync(sql_GetMeetingByInternalIdentifier, param);

            meeting = (await multi.ReadAsync<CoreMeeting>()).FirstOrDefault();
            if (meeting != null)
            {
                meeting.ExternalMeetingidentifiers =  (await multi.ReadAsync<ExternalMeetingidentifier>()).ToList();
                meeting.MeetingEntrypoint = (await multi.ReadAsync<MeetingEntrypoint>()).FirstOrDefault();
                RestoreVmrMeetingEntrypoint(meeting);
            }
            return meeting;
        }

        public Guid SaveMeeting(IDbConnection connection, CoreMeeting meeting,
                        RelateddeletelogicEnum  meetingidentifierLogic = RelateddeletelogicEnum.KeepMissing,
                       RelateddeletelogicEnum entrypointLogic = RelateddeletelogicEnum.DeleteMissing)
        {
            // Blocks on the async save. GetAwaiter().GetResult() rethrows the original exception
            // rather than wrapping it in an AggregateException.
            return SaveMeetingAsync(connection, meeting,meetingidentifierLogic, entrypointLogic).GetAwaiter().GetResult();
        }

        public async Task<Guid> SaveMeetingAsync(IDbConnection connection, CoreMeeting meeting,
                 RelateddeletelogicEnum meetingidentifierLogic = RelateddeletelogicEnum.KeepMissing,
               RelateddeletelogicEnum entrypointLogic = RelateddeletelogicEnum.DeleteMissing)
        {
            if (meeting == null) throw new Exception("Unable to save meeting, was null");
            return await InsertMeetingIgnoresMeetingentrpoints(connection, meeting, meetingidentifierLogic);
        }

        protected async Task<Guid> InsertMeetingIgnoresMeetingentrpoints(IDbConnection connection,
            CoreMeeting meeting, RelateddeletelogicEnum meetingidentifierLogic = RelateddeletelogicEnum.KeepMissing)
        {
            Guid synergymeetingID;
            //If autoid is known we just have to check it exists before update
            if (meeting.AutoId != null && meeting.AutoId != Guid.Empty)
            {
                // The stored copy is read synchronously on the same connection and becomes the
                // baseline for the identifier diff below.
                var before = GetMeeting_bySynergykey(connection, meeting.AutoId.Value);
                if (before != null)
                {
                    await connection.ExecuteAsync(sql_UpdateMeeting, meeting);
                    // The AutoId must be pushed into the identifiers before the diff, so that any
                    // upserted rows carry this meeting's id.
                    SetMeetingidCascade(meeting, meeting.AutoId.Value);

                    InsertUpdateDelete_meetingidentifiers(before, meeting, connection, meetingidentifierLogic);
                    
                    return meeting.AutoId.Value;
                }
            }
            // This point is reached when AutoId is null or empty, or when it has no stored row.
            // The database assigns a fresh id either way. For example, an unknown AutoId X leads
            // to a new row with id Y, and meeting.AutoId becomes Y.
            synergymeetingID = await connection.QuerySingleAsync<Guid>(sql_InsertNewMeeting, meeting);
            SetMeetingidCascade(meeting, synergymeetingID);
            // A new meeting has no stored identifiers to compare against, so every supplied
            // identifier is upserted, one execution per element.
            if (meeting?.ExternalMeetingidentifiers?.Count > 0)
                await connection.ExecuteAsync(sql_UpsertMeetingidentifiers, meeting.ExternalMeetingidentifiers);
            return meeting.AutoId.Value;
        }

        /// <summary>
        /// Writes the id onto the meeting. It also writes the id onto the external identifiers and
        /// the entry point, but only when MeetingEntrypoint is non-null. With a null entry point,
        /// the identifiers keep whatever Meeting_AutoId they already carry.
        /// </summary>
        private void SetMeetingidCascade(CoreMeeting meeting,  Guid synergymeetingID)
        {
            if (meeting != null)
            {
                meeting.AutoId = synergymeetingID;
                if (meeting.MeetingEntrypoint != null)
                {
                    meeting?.ExternalMeetingidentifiers?.ForEach(emi => {emi.Meeting_AutoId=meeting.AutoId.Value; });
                    meeting.MeetingEntrypoint.Meeting_AutoId = meeting.AutoId.Value;
                }
            }
        }


        /// <summary>
        /// The delete runs first, and only under DeleteMissing, on whatever GetRemoved yields from
        /// the stored list versus the new one. Under KeepMissing, stored identifiers that are
        /// absent from the new meeting stay in the table.
        /// </summary>
        private void InsertUpdateDelete_meetingidentifiers(CoreMeeting mOld, CoreMeeting mNew, IDbConnection connection, RelateddeletelogicEnum missinglogic)
        {
            if (missinglogic == RelateddeletelogicEnum.DeleteMissing)
            {
                var removedMeetingidentifiers = mOld.ExternalMeetingidentifiers.GetRemoved(mNew.ExternalMeetingidentifiers);
                connection.Execute(_sqlDeleteIdentifiers, removedMeetingidentifiers);
            }
            var addedMeetingidentifiers = mOld.ExternalMeetingidentifiers.GetAdded(mNew.ExternalMeetingidentifiers);
            var updatedMeetingindentifiers = mOld.ExternalMeetingidentifiers.Externalmeetingidentifier_getChanged(mNew.ExternalMeetingidentifiers);

            // Union drops items that appear in both the added and changed sets, using default
            // equality. The upsert statement absorbs any rows that already exist.
            var upserts = addedMeetingidentifiers.Union(updatedMeetingindentifiers);
            connection.Execute(sql_UpsertMeetingidentifiers, upserts);
        }
    }

}
