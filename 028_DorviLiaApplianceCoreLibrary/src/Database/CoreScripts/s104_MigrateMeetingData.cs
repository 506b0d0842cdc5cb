/*
 * Migrates legacy scheduled-meeting records, stored as JSON in synergyjoin.legacydbstructure, into
 * core meetings and their participant entry points. Run loads the unmatched legacy rows and a map
 * from legacy meeting Id to core meeting. It then either creates a core meeting or, for VMR types
 * whose URI changed, refreshes the existing one. CreateCoreMeeting copies times, paths and
 * identifiers, and UpdateMeetingType attaches an entry point chosen by legacy type. After each
 * save, the helper copies that entry point into a participant entry-point record, and Run returns
 * the number of meetings created plus updated.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.MeetingEntryPointMerging;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.Database.CoreScripts
{
    public class s104_MigrateMeetingData : SimpleScriptBase
{

    public override int Id { get { return 104; } }
    public override string Name { get { return nameof(s104_MigrateMeetingData); } }
    public override bool IsRepeatable { get { return false; } }
    /// <summary>
    /// Script returns null because the work happens in the Run override rather than in SQL text.
    /// </summary>
    protected override string Script { get { return null; } }

    /// <summary>
    /// Shape of one legacy record's JSON content, filled by Json.NET, whose default binding ignores
    /// case when matching property names, so member casing such as meeting need not match the JSON.
    /// </summary>
    private class OldScheduledMeeting
    {
        public Guid Id { get; set; }
        public OldScheduledMeetingType MeetingType { get; set; }
        public OldMeeting meeting { get; set; }
        public string RecordingPath { get; set; }
        public string StreamingPath { get; set; }
        public Guid RecordingID { get; set; }
        public string MeetingTitle { get; set; }
        public string URI { get; set; }
        /// <summary>
        /// Json.NET reads an enum from either its name or its integer value; integer values map by
        /// position, so reordering these members would change how numerically stored types migrate.
        /// </summary>
        public enum OldScheduledMeetingType
        {
            OneTimeVMR, 
            StaticVMR, 
            Skype, 
            Teams, 
            PreProvisionedVMR
        }
    }

    /// <summary>
    /// Nested meeting details; the five Skype fields are read only by the Skype branch of
    /// UpdateMeetingType.
    /// </summary>
    private class OldMeeting
    {
        public string iCalUid { get; set; }
        public string cleanGlobalObjectId { get; set; }
        public DateTime starttime { get; set; }
        public DateTime endtime { get; set; }
        public bool isPrivate { get; set; }
        public bool IsOrganizerExternal { get; set; }

        public string SkypeGRUU { get; set; }
        public string SkypeURL { get; set; }
        public string SkypeConferenceId { get; set; }
        public string SkypeOrganizerID { get; set; }
        public string SkypeMeetingID { get; set; }

    }

    public s104_MigrateMeetingData(BootstrapPersistentData bpd) : base(bpd)
    {
    }

    /// <summary>
    /// Returns how many meetings were created or updated, or 0 when the legacy table does not
    /// exist. Example: three legacy rows, one unmapped and two mapped (a StaticVMR and a OneTimeVMR
    /// whose URI changed), give 1 created plus 1 updated, a count of 2.
    /// </summary>
    public override int? Run(IDbConnection db)
    {
        var count = 0;
        if (DatabaseHelper.isTableInSchema(db, "synergyjoin", "legacydbstructure"))
        {
            var repo = new CoreMeetingRepositoryBase();
            // Built from a connection factory for the main application database rather than from
            // db, so its saves are not given the connection passed to Run.
            var participantEntryPointRepo = new MeetingParticipantEntrypointRepository(new BootstrapDbConnectionFactory(Bootstrap, DatabasetypeEnum.MainApplicationDB));

            var model = GetScheduledMeetings(db);
            // Keyed by the legacy meeting Id string, with the mapped core meeting's autoid as
            // value; looked up once per legacy row below.
            var joinId_meetingId_mapping = GetScheduledMeetingToCoreMeetingMapping(db);
            foreach (var scheduledMeeting in model)
            {
                // On a miss TryGetValue leaves mappedCoreMeetingId null, which the IsNullOrEmpty
                // check treats as not yet migrated.
                joinId_meetingId_mapping.TryGetValue(scheduledMeeting.Id.ToString(), out var mappedCoreMeetingId );
                if (string.IsNullOrEmpty(mappedCoreMeetingId))
                {
                    var coreMeeting = CreateCoreMeeting(scheduledMeeting);
                    UpdateMeetingType(coreMeeting, scheduledMeeting);
                    repo.SaveMeeting(db, coreMeeting, CoreMeetingRepositoryBase.RelateddeletelogicEnum.KeepMissing, CoreMeetingRepositoryBase.RelateddeletelogicEnum.DeleteMissing);
                    // Must follow SaveMeeting: the helper reads coreMeeting.AutoId.Value, which
                    // throws InvalidOperationException if AutoId is still empty.
                    SaveMeetingparticipantentrypointrepository(participantEntryPointRepo, coreMeeting);
                    count++;
                }
                else
                {
                    // Already migrated records are only updated if they are VMR records
                    // and their video conference URI differs from the legacy record.
                    if (scheduledMeeting.MeetingType == OldScheduledMeeting.OldScheduledMeetingType.OneTimeVMR ||
                        scheduledMeeting.MeetingType == OldScheduledMeeting.OldScheduledMeetingType.PreProvisionedVMR)
                    {
                         // The mapped value is the Guid autoid in string form, parsed back here to
                         // load the migrated core meeting.
                         var coreMeeting = repo.GetMeeting_bySynergykey(db, new Guid(mappedCoreMeetingId));
                        // With no entry point the left side is null, so the meeting is refreshed
                        // unless the legacy URI is null too; an equal URI means nothing changed.
                        if (coreMeeting.MeetingEntrypoint?.VideoConferenceUri != scheduledMeeting.URI)
                        {
                            // Replaces the entry point with a new one built from the legacy row;
                            // other core meeting fields from the earlier migration stay as loaded.
                            UpdateMeetingType(coreMeeting, scheduledMeeting);
                            repo.SaveMeeting(db, coreMeeting, CoreMeetingRepositoryBase.RelateddeletelogicEnum.KeepMissing, CoreMeetingRepositoryBase.RelateddeletelogicEnum.DeleteMissing);
                            SaveMeetingparticipantentrypointrepository(participantEntryPointRepo, coreMeeting);
                            count++;
                        }
                    }
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Copies the meeting's entry point into a participant entry-point record under
    /// MeetingTruthParticipantAlias, linked by the meeting's AutoId; returns without saving when
    /// the meeting has no entry point.
    /// </summary>
    private void SaveMeetingparticipantentrypointrepository(MeetingParticipantEntrypointRepository repo, CoreMeeting coreMeeting)
    {
        var entryPoint = coreMeeting.MeetingEntrypoint;
        if (entryPoint == null) return;
        var newParticipantEntryPoint = new MeetingParticipantEntryPoint
        {
            meeting_autoid = coreMeeting.AutoId.Value,
            participantalias = MeetingParticipantEntryPoint.MeetingTruthParticipantAlias,
            uri = entryPoint.VideoConferenceUri,
            videoconferenceid = entryPoint.VideoConferenceId,
            videoconferencepassword = entryPoint.VideoConferencePassword,
            url = entryPoint.MeetingUrl,
            meetingid = entryPoint.MeetingId,
            meetingpassword = entryPoint.MeetingPassword,
            basicmeetingtype = entryPoint.Basicmeetingtype,
            dorviliatokenuri = entryPoint.DorviliatokenUri,
        };
        repo.SaveTruth(newParticipantEntryPoint);
    }

    /// <summary>
    /// Maps legacy fields onto a new core meeting; scheduledMeeting.meeting must be non-null or the
    /// initializer throws NullReferenceException.
    /// </summary>
    private CoreMeeting CreateCoreMeeting(OldScheduledMeeting scheduledMeeting)
    {
        var coreMeeting = new CoreMeeting { 
            Starttime = scheduledMeeting.meeting.starttime,
            Endtime = scheduledMeeting.meeting.endtime,
            RecordingPath = scheduledMeeting.RecordingPath,
            RecordingId = scheduledMeeting.RecordingID.ToString(),
            StreamingPath = scheduledMeeting.StreamingPath,
            MeetingTitle = scheduledMeeting.MeetingTitle,
            AppointmentMarkedPrivate = scheduledMeeting.meeting.isPrivate,
            IsOrganizerExternal = scheduledMeeting.meeting.IsOrganizerExternal
        };
        // The legacy Id is stored as the JoinScheduledMeetingId identifier, the same source
        // GetScheduledMeetingToCoreMeetingMapping queries, and both sides come from Guid.ToString,
        // so the formats match when the map is read.
        coreMeeting.ExternalMeetingidentifiers_addorupdateIfHasValue("JoinScheduledMeetingId", scheduledMeeting.Id.ToString());
        coreMeeting.ExternalMeetingidentifiers_addorupdateIfHasValue("ExchangeGlobalObjectId", scheduledMeeting.meeting.cleanGlobalObjectId);
        coreMeeting.ExternalMeetingidentifiers_addorupdateIfHasValue("ICalUid", scheduledMeeting.meeting.iCalUid);
        return coreMeeting;
    }

    /// <summary>
    /// Attaches an entry point built with the migration rule for the legacy type and sets the same
    /// basic meeting type on the entry point and the meeting; a value outside the five enum members
    /// matches no case and changes nothing.
    /// </summary>
    private void UpdateMeetingType(CoreMeeting coreMeeting, OldScheduledMeeting scheduledMeeting)
    {

        switch (scheduledMeeting.MeetingType)
        {
            case OldScheduledMeeting.OldScheduledMeetingType.OneTimeVMR:
            {
                coreMeeting.MeetingEntrypoint = new MeetingEntrypoint(Models.Core.Matching.InternalrulesHelper.MigrationOneTimeVmrRule)
                {
                    VideoConferenceUri = scheduledMeeting.URI,
                    Basicmeetingtype = Basicmeetingtype.BasicmeetingtypeEnum.OneTimeVMR
                };
                coreMeeting.BasicMeetingType = Basicmeetingtype.BasicmeetingtypeEnum.OneTimeVMR;
                break;
            }
            case OldScheduledMeeting.OldScheduledMeetingType.PreProvisionedVMR:
            {
                coreMeeting.MeetingEntrypoint = new MeetingEntrypoint(Models.Core.Matching.InternalrulesHelper.MigrationPreProvisionedVmrRule)
                {
                    VideoConferenceUri = scheduledMeeting.URI,
                    Basicmeetingtype = Basicmeetingtype.BasicmeetingtypeEnum.PreProvisionedVMR
                };
                coreMeeting.BasicMeetingType = Basicmeetingtype.BasicmeetingtypeEnum.PreProvisionedVMR;
                break;
            }
            case OldScheduledMeeting.OldScheduledMeetingType.StaticVMR:
            {
                coreMeeting.MeetingEntrypoint = new MeetingEntrypoint(Models.Core.Matching.InternalrulesHelper.MigrationStaticVmrRule)
                {
                    VideoConferenceUri = scheduledMeeting.URI,
                    Basicmeetingtype = Basicmeetingtype.BasicmeetingtypeEnum.StaticVMR
                };
                coreMeeting.BasicMeetingType = Basicmeetingtype.BasicmeetingtypeEnum.StaticVMR;
                break;
            }
            case OldScheduledMeeting.OldScheduledMeetingType.Skype:
            {
                var externalIdentifiers = new Dictionary<string, string>();
                if (!String.IsNullOrEmpty(scheduledMeeting.meeting.SkypeGRUU))
                {
                    externalIdentifiers["SkypeGRUU"] = scheduledMeeting.meeting.SkypeGRUU;
                }
                if (!String.IsNullOrEmpty(scheduledMeeting.meeting.SkypeMeetingID))
                {
                    externalIdentifiers["SkypeMeetingId"] = scheduledMeeting.meeting.SkypeMeetingID;
                }
                if (!String.IsNullOrEmpty(scheduledMeeting.meeting.SkypeOrganizerID))
                {
                    externalIdentifiers["SkypeOrganizerId"] = scheduledMeeting.meeting.SkypeOrganizerID;
                }
                // Skype is the only branch that also carries the meeting URL and conference id
                // from the nested meeting.
                coreMeeting.MeetingEntrypoint = new MeetingEntrypoint(Models.Core.Matching.InternalrulesHelper.MigrationSkypeRule)
                {
                    VideoConferenceUri = scheduledMeeting.URI,
                    MeetingUrl = scheduledMeeting.meeting.SkypeURL,
                    VideoConferenceId = scheduledMeeting.meeting.SkypeConferenceId,
                    Basicmeetingtype = Basicmeetingtype.BasicmeetingtypeEnum.MSSkype
                };
                coreMeeting.BasicMeetingType = Basicmeetingtype.BasicmeetingtypeEnum.MSSkype;
                break;
            }
            case OldScheduledMeeting.OldScheduledMeetingType.Teams:
            {
                coreMeeting.MeetingEntrypoint = new MeetingEntrypoint(Models.Core.Matching.InternalrulesHelper.MigrationTeamsRule)
                {
                    VideoConferenceUri = scheduledMeeting.URI,
                    Basicmeetingtype = Basicmeetingtype.BasicmeetingtypeEnum.MSTeams
                };
                coreMeeting.BasicMeetingType = Basicmeetingtype.BasicmeetingtypeEnum.MSTeams;
                break;
            }
        }
    }

    /// <summary>
    /// Each row's content column is deserialized into an OldScheduledMeeting, and ToList
    /// materializes every row before Run starts looping.
    /// </summary>
    private List<OldScheduledMeeting> GetScheduledMeetings(IDbConnection db)
    {
        // WHERE location = '' ensures that we fetch only missing records from the appliance
        var sql = @"
                SELECT content
                FROM synergyjoin.legacydbstructure
                WHERE location = ''";
        return db.Query<string>(sql)
        .Select(x =>
         {
             return JsonConvert.DeserializeObject<OldScheduledMeeting>(x);
         }).ToList();

    }

    /// <summary>
    /// Maps each JoinScheduledMeetingId identifier value to its core meeting autoid; ToDictionary
    /// throws ArgumentException if two rows carry the same identifier value.
    /// </summary>
    private Dictionary<string, string> GetScheduledMeetingToCoreMeetingMapping(IDbConnection db)
    {
        var sql = @"
                SELECT meeting_autoid, externalmeetingidentifier
                FROM telvaro.externalmeetingidentifier
                WHERE externalmeetingsource = 'JoinScheduledMeetingId'";
        return db.Query<(Guid meeting_autoid, string externalmeetingidentifier)>(sql)
        .ToDictionary(x => x.externalmeetingidentifier, x => x.meeting_autoid.ToString());
    }

}
}
