/*
 * Reads scheduled meetings, booking status and people-count sensor readings from a PostgreSQL
 * database through Dapper. It also asks another process to extend meetings or share meeting
 * details by inserting rows into a job table and polling them for a result. The meeting queries
 * read one table: rows with an empty location hold meetings, and rows with location
 * postInitalInvitees hold invitees added later, joined to them by meeting id. Raw rows become
 * SynergyControlMeeting objects, and the result of one bulk endpoint status lookup is merged into
 * each meeting's resources. Most public methods catch exceptions, log them and return an empty or
 * sentinel result instead of throwing.
 */
using Dapper;
using LazyCache;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.EndpointsManagement;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.ConferenceControl.Models.DTO;
using DorviLia.ConferenceControl.NotificationsManagement;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;
using Config = DorviLia.ConferenceControl.Models.Config.Config;

/// <summary>
/// Database-backed bridge client: each public method opens its own connection from the factory and
/// disposes it before returning, so no connection is held between calls.
/// </summary>
public class CoreMeetingsBridgeClient : ICoreMeetingsBridgeClient<CoreMeetingsBridgeClient>
{
    private readonly ILogger _logger;
    private readonly IDbConnectionFactory _dbConnectionFactory;
    /// <summary>
    /// Supplies PostponeRemovingMeetingFromList, the number of minutes that shifts the end-time
    /// limits in the list and search queries.
    /// </summary>
    private readonly Config _config;
    /// <summary>
    /// Not used directly here; passed to every SynergyControlMeeting built from a database row.
    /// </summary>
    private readonly HealthStatusService _healthStatusService;
    /// <summary>
    /// Used for bulk status lookups: it takes a list of endpoint identifiers and returns a
    /// dictionary keyed by identifier, which may be null.
    /// </summary>
    private readonly EndpointStatusChecker _endpointStatusChecker;
    /// <summary>
    /// Like the health service, it is only handed on to each SynergyControlMeeting constructor.
    /// </summary>
    private readonly GatewayUriCache _gatewayUriCache;

    public CoreMeetingsBridgeClient(IDbConnectionFactory dbConnectionFactory, Config config, ILogger logger, HealthStatusService healthStatusService, EndpointStatusChecker endpointStatusChecker, GatewayUriCache gatewayUriCache)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _config = config;
        _healthStatusService = healthStatusService;
        _endpointStatusChecker = endpointStatusChecker;
        _gatewayUriCache = gatewayUriCache;

        _logger = logger;
    }

    /// <summary>
    /// Builds the list query. Keeps meetings whose end time lies between now minus
    /// PostponeRemovingMeetingFromList minutes and meetingEndTime, so a meeting stays listed for
    /// that many minutes after it ends. The LIMIT is (pageIndex + 1) * pageSize: for pageIndex 2
    /// and pageSize 10 it returns the first 30 rows ordered by start time, which covers every page
    /// up to the requested one, not just that page. Dates are embedded with the round-trip "o"
    /// format.
    /// </summary>
    private string GetAllMeetingsQueryString(int pageIndex, int pageSize, DateTime meetingEndTime)
    {
        // The LEFT JOIN keeps meetings that have no postInitalInvitees row, and only invitee rows
        // created in the last 90 days are joined; for older or absent rows postinitinvitees is
        // NULL.
        return @$"SELECT T1.*, (T2.postinitinvitees -> 'invitees') AS postinitinvitees
                        FROM
                        (
                            SELECT
                                legacydbstructure.content->> 'Id'::text AS id,
                                array_to_string(participantemails,',') AS resources,
	                              starttime,
		                              endtime,
                                (legacydbstructure.content-> 'meeting') -> 'Invitees' AS invitees,
                                content
                            FROM synergyjoin.legacydbstructure
                            WHERE legacydbstructure.location = ''::text
                            AND legacydbstructure.endtime >= '{DateTime.UtcNow.AddMinutes(-_config.PostponeRemovingMeetingFromList).ToString("o")}'
                            AND legacydbstructure.endtime <= '{meetingEndTime.ToString("o")}'
                            ORDER BY(legacydbstructure.starttime) LIMIT {(pageIndex + 1) * pageSize}
                        ) T1
                        LEFT join
                        (
                            SELECT content AS postinitinvitees FROM synergyjoin.legacydbstructure WHERE location='postInitalInvitees'
	                              AND created >= '{DateTime.UtcNow.AddDays(-90).ToString("o")}'
                        ) T2
	                    ON T1.id = postinitinvitees->> 'meetingId'::text";
    }

    private string GetMeetingQueryString()
    {
        return @$"  SELECT T1.*, (T2.postinitinvitees -> 'invitees') AS postinitinvitees
                        FROM
                        (
                            SELECT (legacydbstructure.content -> 'meeting'::text) ->> 'subject'::text AS subject,
                                ((legacydbstructure.content-> 'meeting'::text)->> 'starttime'::text)::timestamp with time zone AS starttime,
                                ((legacydbstructure.content-> 'meeting'::text) ->> 'endtime'::text)::timestamp with time zone AS endtime,
                                array_to_string(participantemails,',') AS resources,
                                legacydbstructure.content->> 'VMRURI'::text AS dialinuri,
                                legacydbstructure.content->> 'Id'::text AS id,
                                legacydbstructure.content->> 'VMRName'::text AS vmrname,
                                legacydbstructure.content->> 'NumericVMRURI'::text AS dialinextention,
                                legacydbstructure.content->> 'HostPin'::text AS hostpin,
                                legacydbstructure.content->> 'GuestPin'::text AS guestpin,
                                (legacydbstructure.content->> 'IsPreProvisionedVMR'::text)::boolean AS ispreprovisionedvmr,
                                (legacydbstructure.content-> 'meeting') -> 'Invitees' AS invitees,
                                legacydbstructure.content -> 'participants' AS participantData,
                                (legacydbstructure.content->> 'ExtendedEndTime'::text)::timestamp with time zone AS extendedendtime,
                                (legacydbstructure.content-> 'meeting'::text) ->> 'organizer_firstname'::text AS organizerfirstname,
                                (legacydbstructure.content-> 'meeting'::text) ->> 'organizer_lastname'::text AS organizerlastname,
                                (legacydbstructure.content-> 'meeting'::text) ->> 'organizer_email'::text AS organizeremail,
                                (legacydbstructure.content-> 'meeting'::text) ->> 'FoundURI'::text AS founduri,
                                ((legacydbstructure.content-> 'meeting'::text) ->> 'IsSkypeMeeting'::text)::boolean AS isskypemeeting,
                                ((legacydbstructure.content-> 'meeting'::text) ->> 'IsTeamsMeeting'::text)::boolean AS isteamsmeeting,
                                ((legacydbstructure.content-> 'meeting'::text) ->> 'URIfoundInMeetingInvite'::text)::boolean AS urifoundinmeetinginvite,
                                (legacydbstructure.content->> 'BasicMeetingType')::int AS basicmeetingtype
                            FROM synergyjoin.legacydbstructure
                            WHERE legacydbstructure.location = ''::text AND (legacydbstructure.content->> 'Id'::text) = @meetingId
                        ) T1
                        LEFT join
                        (
                            SELECT content AS postinitinvitees FROM synergyjoin.legacydbstructure WHERE location='postInitalInvitees' AND created >= '{DateTime.UtcNow.AddDays(-90).ToString("o")}'
                        ) T2
	                    ON T1.id = postinitinvitees->> 'meetingId'::text";
    }

    /// <summary>
    /// Reads one row per calendar (room or resource) for a calendar meeting id from the unbook
    /// status view; GetMeetingBookingStatus keys the result by calendarid.
    /// </summary>
    private string GetMeetingBookingStatusQueryString()
    {
        return @$"SELECT calendarmeetingid, calendarid, hassensors, iscandidateforunbooking, isrejected, isunbooked, isnoshow, noshowtime, emptyroomcurrentlydetected, currentpeoplecount FROM synergyjoin.mv_unbookstatus WHERE calendarmeetingid = @calendarMeetingId;";
    }

    /// <summary>
    /// Inserts a job in the 'waiting' state and returns its generated jobid in the same statement,
    /// so no second query is needed to learn the id.
    /// </summary>
    private string PostJobQueryString()
    {
        return @$"INSERT INTO telvaro.job (jobtype, jobstate, payload) VALUES (@jobtitle, 'waiting', @payload) RETURNING jobid;";
    }

    /// <summary>
    /// Reads the whole job row so the polling predicate can inspect both its status and its result.
    /// </summary>
    private string CheckJobResultQueryString()
    {
        return @$"SELECT * FROM telvaro.job WHERE jobid = @jobid;";
    }

    private string GetEndPointPeopleCountQueryString()
    {
        // Returns only the newest people-count reading, chosen by sensortime. The caller must pass
        // aliases already lower-cased, because only the calendarid column is lowered here.
        return @$"SELECT * FROM synergyjoin.sensordata WHERE sensortype = 'peoplecount' and lower(calendarid) = any(@allAliases) ORDER BY sensortime DESC LIMIT 1;"; // lower/any is needed because if we have multiple Meeting Organizer Display, we may get the sensor data for a wrong endpoint
    }

    /// <summary>
    /// Chooses between two queries. A non-empty searchString adds case-insensitive LIKE matches on
    /// subject, VMRURI, invitees text and participants text; otherwise only the date window
    /// applies, and the participantData column is not selected. Both windows keep meetings starting
    /// at or after meetingStartFromDate and ending at or before meetingEndTime minus
    /// PostponeRemovingMeetingFromList minutes: with meetingEndTime 18:00 and a setting of 15, the
    /// end-time limit is 17:45. The searchString itself is bound as a parameter, and SearchMeetings
    /// wraps it in % wildcards.
    /// </summary>
    private string GetSearchMeetingsQueryString(string searchString, DateTime meetingStartFromDate, DateTime meetingEndTime, int pageIndex, int pageSize, bool searchbyuri, bool searchbyinvitees, bool searchbysubjectbody)
    {

        if (!string.IsNullOrEmpty(searchString))
        {
            return @$"  SELECT T1.*, (T2.postinitinvitees -> 'invitees') AS postinitinvitees
                            FROM
                            (
                            SELECT (legacydbstructure.content -> 'meeting'::text) ->> 'subject'::text AS subject,
                                ((legacydbstructure.content-> 'meeting'::text)->> 'starttime'::text)::timestamp with time zone AS starttime,
                                ((legacydbstructure.content-> 'meeting'::text) ->> 'endtime'::text)::timestamp with time zone AS endtime,
                                 array_to_string(participantemails,',') AS resources,
                                legacydbstructure.content->> 'VMRURI'::text AS dialinuri,
                                legacydbstructure.content->> 'Id'::text AS id,
                                legacydbstructure.content->> 'VMRName'::text AS vmrname,
                                legacydbstructure.content->> 'NumericVMRURI'::text AS dialinextention,
                                legacydbstructure.content->> 'HostPin'::text AS hostpin,
                                legacydbstructure.content->> 'GuestPin'::text AS guestpin,
                                (legacydbstructure.content->> 'IsPreProvisionedVMR'::text)::boolean AS ispreprovisionedvmr,
                                (legacydbstructure.content-> 'meeting') -> 'Invitees' AS invitees,
                                legacydbstructure.content -> 'participants' AS participantData,
                                (legacydbstructure.content->> 'ExtendedEndTime'::text)::timestamp with time zone AS extendedendtime,
                                (legacydbstructure.content-> 'meeting'::text) ->> 'organizer_firstname'::text AS organizerfirstname,
                                (legacydbstructure.content-> 'meeting'::text) ->> 'organizer_lastname'::text AS organizerlastname,
                                (legacydbstructure.content-> 'meeting'::text) ->> 'organizer_email'::text AS organizeremail,
                                (legacydbstructure.content-> 'meeting'::text) ->> 'FoundURI'::text AS founduri,
                                ((legacydbstructure.content-> 'meeting'::text) ->> 'IsSkypeMeeting'::text)::boolean AS isskypemeeting,
                                ((legacydbstructure.content-> 'meeting'::text) ->> 'IsTeamsMeeting'::text)::boolean AS isteamsmeeting,
                                ((legacydbstructure.content-> 'meeting'::text) ->> 'URIfoundInMeetingInvite'::text)::boolean AS urifoundinmeetinginvite,
                                (legacydbstructure.content->> 'BasicMeetingType')::int AS basicmeetingtype
                            FROM synergyjoin.legacydbstructure
                            WHERE legacydbstructure.location = ''::text
                                                                AND (LOWER(((legacydbstructure.content -> 'meeting'::text) ->> 'subject'::text)) LIKE LOWER(@searchString)
                                                                  OR LOWER(legacydbstructure.content->> 'VMRURI'::text) LIKE LOWER(@searchString)
                                                                  OR LOWER((legacydbstructure.content-> 'meeting') ->> 'Invitees'::TEXT) LIKE LOWER(@searchString)
                                                                  OR LOWER(legacydbstructure.content ->> 'participants'::text) LIKE LOWER(@searchString))
                                                               AND legacydbstructure.starttime >= '{meetingStartFromDate.ToString("o")}'
                                                               AND legacydbstructure.endtime <= '{meetingEndTime.AddMinutes(-_config.PostponeRemovingMeetingFromList).ToString("o")}'
                            ) T1
                            LEFT join
                            (
                                SELECT content AS postinitinvitees FROM synergyjoin.legacydbstructure WHERE location='postInitalInvitees' AND created >= '{DateTime.UtcNow.AddDays(-90).ToString("o")}'
                            ) T2
                            ON T1.id = postinitinvitees->> 'meetingId'::text";
        }

        return @$"  SELECT T1.*, (T2.postinitinvitees -> 'invitees') AS postinitinvitees
                        FROM
                        (
                        SELECT (legacydbstructure.content -> 'meeting'::text) ->> 'subject'::text AS subject,
                            ((legacydbstructure.content-> 'meeting'::text)->> 'starttime'::text)::timestamp with time zone AS starttime,
                            ((legacydbstructure.content-> 'meeting'::text) ->> 'endtime'::text)::timestamp with time zone AS endtime,
                            array_to_string(participantemails,',') AS resources,
                            legacydbstructure.content->> 'VMRURI'::text AS dialinuri,
                            legacydbstructure.content->> 'Id'::text AS id,
                            legacydbstructure.content->> 'VMRName'::text AS vmrname,
                            legacydbstructure.content->> 'NumericVMRURI'::text AS dialinextention,
                            legacydbstructure.content->> 'HostPin'::text AS hostpin,
                            legacydbstructure.content->> 'GuestPin'::text AS guestpin,
                            (legacydbstructure.content->> 'IsPreProvisionedVMR'::text)::boolean AS ispreprovisionedvmr,
                            (legacydbstructure.content-> 'meeting') -> 'Invitees' AS invitees,
                            (legacydbstructure.content->> 'ExtendedEndTime'::text)::timestamp with time zone AS extendedendtime,
                            (legacydbstructure.content-> 'meeting'::text) ->> 'organizer_firstname'::text AS organizerfirstname,
                            (legacydbstructure.content-> 'meeting'::text) ->> 'organizer_lastname'::text AS organizerlastname,
                            (legacydbstructure.content-> 'meeting'::text) ->> 'organizer_email'::text AS organizeremail,
                            (legacydbstructure.content-> 'meeting'::text) ->> 'FoundURI'::text AS founduri,
                            ((legacydbstructure.content-> 'meeting'::text) ->> 'IsSkypeMeeting'::text)::boolean AS isskypemeeting,
                            ((legacydbstructure.content-> 'meeting'::text) ->> 'IsTeamsMeeting'::text)::boolean AS isteamsmeeting,
                            ((legacydbstructure.content-> 'meeting'::text) ->> 'URIfoundInMeetingInvite'::text)::boolean AS urifoundinmeetinginvite,
                            (legacydbstructure.content->> 'BasicMeetingType')::int AS basicmeetingtype
                        FROM synergyjoin.legacydbstructure
                        WHERE legacydbstructure.location = ''::text
                                            AND legacydbstructure.starttime >= '{meetingStartFromDate.ToString("o")}'
                                            AND legacydbstructure.endtime <= '{meetingEndTime.AddMinutes(-_config.PostponeRemovingMeetingFromList).ToString("o")}'
                        )T1
                        LEFT join
                        (
                            SELECT content AS postinitinvitees FROM synergyjoin.legacydbstructure WHERE location='postInitalInvitees' AND created >= '{DateTime.UtcNow.AddDays(-90).ToString("o")}'
                        ) T2
                        ON T1.id = postinitinvitees->> 'meetingId'::text";
    }

    /// <summary>
    /// Polling callback for RepeatMethodWithinGivenTimeout. Its parameters list must hold the open
    /// connection at index 0 and the job id at index 1, in the order the callers build it. The id
    /// is converted through ToString and Int32.Parse because it arrives boxed as object. It returns
    /// null while no row matches.
    /// </summary>
    private async Task<Job> CheckJobResult(List<object> parameters)
    {
        // The connection comes from the caller's using block, so this method must only run while
        // that block is still open.
        IDbConnection connection = (IDbConnection)parameters[0];
        int jobId = Int32.Parse(parameters[1].ToString());

        Job result = await connection.QueryFirstOrDefaultAsync<Job>(CheckJobResultQueryString(), new { jobid = jobId });
        return result;
    }

    /// <summary>
    /// Extends a meeting by queueing an "extendmeeting" job and waiting up to timeOutSeconds for
    /// another process to write its JSON result. It returns null on any exception, including a
    /// failed insert, a failed poll or a result that cannot be deserialised.
    /// </summary>
    public async Task<ExtendMeetingResponse> ExtendMeeting(string meetingId, int minutes, int timeOutSeconds = 20)
    {
        var extendMeetingPayload = new ExtendMeetingPayload() { MeetingId = meetingId, Minutes = minutes };

        try
        {
            using (IDbConnection connection = _dbConnectionFactory.GetDbConnection())
            {
                //Send job
                var jobId = await connection.QueryFirstOrDefaultAsync<int>(PostJobQueryString(), new { jobtitle = "extendmeeting", payload = JsonConvert.SerializeObject(extendMeetingPayload) }, commandTimeout: 30);

                //check job result within the given timeout
                var jobResult = await Helpers.Helpers.RepeatMethodWithinGivenTimeout<Job>(CheckJobResult, (parameters) =>
                {
                    Job result = (Job)parameters[0];
                    if (result == null || result.JobResult == null || result.Status.Equals("error"))
                        return false;
                    else return true;
                }, timeOutSeconds, new List<object>() { connection, jobId });

                // If the repeat helper hands back no job, reading JobResult throws, and the catch
                // below turns that into a null return.
                return JsonConvert.DeserializeObject<ExtendMeetingResponse>(jobResult.JobResult);
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaInformation($"Could not extend the meeting with id {extendMeetingPayload.MeetingId}, {e}");
        }

        return null;
    }

    /// <summary>
    /// Same queue-and-poll flow as ExtendMeeting, but with the job type
    /// "getmaxmeetingextensiontime" and Minutes set to 0, so the job only reports how long the
    /// meeting could be extended.
    /// </summary>
    public async Task<ExtendMeetingResponse> GetMeetingMaxExtensionTime(string meetingId, int timeOutSeconds = 20)
    {
        var extendMeetingPayload = new ExtendMeetingPayload() { MeetingId = meetingId, Minutes = 0 };

        try
        {
            using (IDbConnection connection = _dbConnectionFactory.GetDbConnection())
            {
                //Send job
                var jobId = await connection.QueryFirstOrDefaultAsync<int>(PostJobQueryString(), new { jobtitle = "getmaxmeetingextensiontime", payload = JsonConvert.SerializeObject(extendMeetingPayload) }, commandTimeout: 30);

                //check job result within the given timeout
                var jobResult = await Helpers.Helpers.RepeatMethodWithinGivenTimeout<Job>(CheckJobResult, (parameters) =>
                {
                    Job result = (Job)parameters[0];
                    if (result == null || result.JobResult == null || result.Status.Equals("error"))
                        return false;
                    else return true;
                }, timeOutSeconds, new List<object>() { connection, jobId });

                return JsonConvert.DeserializeObject<ExtendMeetingResponse>(jobResult.JobResult);
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaInformation($"Could not extend the meeting with id {extendMeetingPayload.MeetingId}, {e}");
        }

        return null;
    }

    /// <summary>
    /// Queues a "sharemeetingdetails" job and polls for it like the other job methods. This method
    /// has no try/catch, so database or polling exceptions reach the caller instead of turning into
    /// null.
    /// </summary>
    public async Task<ShareMeetingDetailsResponse> ShareMeetingDetails(string meetingId, string organizerUsername, List<string> invitedParticipants, int timeOutSeconds = 20)
    {
        // Concat copies the caller's invitee list into a new list, so later changes to the
        // caller's list do not affect the payload. A null list makes Concat throw
        // ArgumentNullException.
        var shareMeetingDetailsPayload = new ShareMeetingDetailsPayload() { MeetingId = meetingId, OrganizerUsername = organizerUsername, InvitedParticipants = new List<string>().Concat(invitedParticipants).ToList() };

        ShareMeetingDetailsResponse shareMeetingDetailsResponse = null;


        using (IDbConnection connection = _dbConnectionFactory.GetDbConnection())
        {
            //Send job
            var jobId = await connection.QueryFirstOrDefaultAsync<int>(PostJobQueryString(), new { jobtitle = "sharemeetingdetails", payload = JsonConvert.SerializeObject(shareMeetingDetailsPayload) }, commandTimeout: 30);

            //check job result within the given timeout
            var jobResult = await Helpers.Helpers.RepeatMethodWithinGivenTimeout<Job>(CheckJobResult, (parameters) =>
            {
                Job result = (Job)parameters[0];
                if (result == null || result.JobResult == null || result.Status.Equals("error"))
                    return false;
                else return true;
            }, timeOutSeconds, new List<object>() { connection, jobId });

            // The job result is passed through as the raw Message string rather than deserialised
            // into a typed response.
            shareMeetingDetailsResponse = new ShareMeetingDetailsResponse { Message = jobResult.JobResult };

            // Return the constructed response
            return shareMeetingDetailsResponse;
        }
    }

    /// <summary>
    /// Returns meetings in the window from GetAllMeetingsQueryString with endpoint statuses merged
    /// in. An empty result gives a response with no meetings, and any exception is logged and also
    /// gives an empty response.
    /// </summary>
    public async Task<SynergyControlMeetingResponse> GetMeetings(DateTime meetingStartTime, DateTime meetingEndTime, int pageIndex, int pageSize)
    {
        try
        {
            SynergyControlMeetingResponse synergyControlMeetingResponse = new SynergyControlMeetingResponse();

            using (IDbConnection connection = _dbConnectionFactory.GetDbConnection())
            {
                string sql = GetAllMeetingsQueryString(pageIndex, pageSize, meetingEndTime);

                // No parameters object is passed because every value is already embedded in the
                // SQL text.
                var raw = await connection.QueryAsync<GetAllMeetingsRaw>(sql);

                if (raw == null)
                    return synergyControlMeetingResponse;

                var rawL = raw.ToList();

                if (rawL.Count == 0)
                    return synergyControlMeetingResponse;

                // Each raw row converts itself through its own Deserialise method before the
                // shared status merge in GetMeetingStatuses.
                List<CoreDBMeeting> meetings = rawL.Select(x => x.Deserialise(x)).ToList();

                var response = await GetMeetingStatuses(meetings);

                return response;
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError("Could not get Scheduled meetings from Core database " + ex);
        }

        return new SynergyControlMeetingResponse();
    }

    /// <summary>
    /// Loads one meeting by id and merges endpoint status into its resources. Only the first row is
    /// used if several rows share the id. The response holds zero or one meeting.
    /// </summary>
    public async Task<SynergyControlMeetingResponse> GetMeeting(string id)
    {
        try
        {
            SynergyControlMeetingResponse synergyControlMeetingResponse = new SynergyControlMeetingResponse();

            using (IDbConnection connection = _dbConnectionFactory.GetDbConnection())
            {
                string sql = GetMeetingQueryString();

                var rawMeeting = await connection.QueryAsync<CoreDBMeeting>(sql, new { meetingId = id }, commandTimeout: 30);

                if (rawMeeting == null)
                    return synergyControlMeetingResponse;

                List<CoreDBMeeting> meetings = rawMeeting.ToList();

                if (meetings.Count == 0)
                    return synergyControlMeetingResponse;

                var m = new SynergyControlMeeting(meetings[0], _config, _healthStatusService, _gatewayUriCache);

                // Get resource statuses
                var resourcesGeneralStatus = await _endpointStatusChecker.GetMultipleEndpointsStatus(m.Resources.Where(r => (r.ResourceAsPartipiantData != null && !string.IsNullOrEmpty(r.ResourceAsPartipiantData.Id))).Select(r => r.ResourceAsPartipiantData.Id).ToList());

                // A resource missing from the status map, or a null map, leaves ds null, and
                // CopyFromEndpointsStatusData is still called with it.
                m.Resources.ForEach((resource) =>
                {
                    EndpointStatusData ds = null;

                    resourcesGeneralStatus?.TryGetValue(resource.ResourceAsPartipiantData.Id, out ds);

                    resource.ResourceAsPartipiantData.CopyFromEndpointsStatusData(ds);
                });

                synergyControlMeetingResponse.meetings.Add(m);
                // returnedobjects mirrors the list size, so it is 1 here.
                synergyControlMeetingResponse.returnedobjects = synergyControlMeetingResponse.meetings.Count;

                return synergyControlMeetingResponse;
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError("Could not get Scheduled meetings from Core database " + ex);
        }

        return new SynergyControlMeetingResponse();
    }

    /// <summary>
    /// Returns the booking status of each calendar for one calendar meeting, keyed by calendar id.
    /// An empty dictionary is returned when there are no rows or on any exception.
    /// </summary>
    public async Task<Dictionary<string, CoreMeetingResourceBookingStatus>> GetMeetingBookingStatus(string calendarMeetingId)
    {
        try
        {
            using (IDbConnection connection = _dbConnectionFactory.GetDbConnection())
            {
                var result = await connection.QueryAsync<CoreMeetingResourceBookingStatus>(GetMeetingBookingStatusQueryString(), new { calendarMeetingId = calendarMeetingId }, commandTimeout: 30);

                // The first dictionary is keyed by the row object and the second reverses it into
                // calendar id to row. If two rows share a calendar id, the second ToDictionary
                // throws ArgumentException, the catch logs it and the method returns an empty
                // dictionary.
                var resultsDict =
                    result.ToDictionary(
                        row => row,
                        row => row.CalendarId
                        );


                if (resultsDict.Count > 0)
                    return resultsDict.ToDictionary(x => x.Value, x => x.Key);
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError("Could not connect to database " + ex);
        }

        return new Dictionary<string, CoreMeetingResourceBookingStatus>();
    }

    /// <summary>
    /// Runs the search or date-window query and merges endpoint statuses through
    /// GetMeetingStatuses. The page arguments are forwarded to the query builder.
    /// </summary>
    public async Task<SynergyControlMeetingResponse> SearchMeetings(string searchString, DateTime meetingStartFromDate, DateTime meetingEndTime, int pageIndex, int pageSize, bool searchbyuri, bool searchbyinvitees, bool searchbysubjectbody)
    {
        try
        {
            using (IDbConnection connection = _dbConnectionFactory.GetDbConnection())
            {
                string sql = GetSearchMeetingsQueryString(searchString, meetingStartFromDate, meetingEndTime, pageIndex, pageSize, searchbyuri, searchbyinvitees, searchbysubjectbody);

                // Wrapping the term in % turns LIKE into a contains-match: searching "room"
                // matches "Board Room 3" once both sides are lower-cased.
                var rawmeetings = await connection.QueryAsync<CoreDBMeeting>(sql, new { searchString = $"%{searchString}%" }, commandTimeout: 30);

                var meetings = rawmeetings.ToList();

                //Get meeting statuses
                var synergyMeetings = await GetMeetingStatuses(meetings);

                return synergyMeetings;
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError("Could not get Scheduled meetings from Core database " + ex);
        }

        return new SynergyControlMeetingResponse();
    }

    /// <summary>
    /// Converts database meetings into SynergyControlMeeting objects and fills each resource's
    /// status. It makes one bulk status call for all meetings instead of one call per meeting, and
    /// the public methods above share it.
    /// </summary>
    public async Task<SynergyControlMeetingResponse> GetMeetingStatuses(List<CoreDBMeeting> meetings)
    {
        var synergyControlMeetingResponse = new SynergyControlMeetingResponse();

        // Collects one FoundUri per meeting for the status lookup; resources are then matched
        // against the returned map by their participant data Id.
        var allFoundUris = meetings.Select(e => e.FoundUri).ToList(); //It may contain empty strings

        // This call runs outside the try block, so an exception from the status checker reaches
        // the caller, which in GetMeetings and SearchMeetings is its own catch.
        var resourcesGeneralStatus = await _endpointStatusChecker.GetMultipleEndpointsStatus(allFoundUris);

        try
        {
            // If building a meeting throws partway through the loop, the catch returns the
            // meetings already added, and returnedobjects is left unset.
            for (int i = 0; i < meetings.Count; i++)
            {
                SynergyControlMeeting m = new SynergyControlMeeting(meetings[i], _config, _healthStatusService, _gatewayUriCache);

                m.Resources.ForEach((resource) =>
                {
                    EndpointStatusData ds = null;
                    resourcesGeneralStatus?.TryGetValue(resource.ResourceAsPartipiantData.Id, out ds);

                    resource.ResourceAsPartipiantData.CopyFromEndpointsStatusData(ds);
                });

                synergyControlMeetingResponse.meetings.Add(m);


            }

            synergyControlMeetingResponse.returnedobjects = synergyControlMeetingResponse.meetings.Count;

            return synergyControlMeetingResponse;

        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Could not get Scheduled meeting status from Core database {ex}");
        }

        return synergyControlMeetingResponse;
    }


    /// <summary>
    /// Returns the newest people-count reading across all aliases of one endpoint. The sentinel -10
    /// means no aliases were given or no reading exists, and -20 means an exception occurred, such
    /// as a database error or a sensor value that is not an integer.
    /// </summary>
    public async Task<int> GetPeopleCountAsync(List<string> allAvailableAliases)
    {
        try
        {
            // Both null and empty alias lists give -10 before any database work.
            if (allAvailableAliases == null || (allAvailableAliases != null && allAvailableAliases.Count < 1))
            {
                _logger.JalviviaError("Cannot read people count, O endpoint aliases is provided!");
                return -10;
            }

            //convert all to lower case
            allAvailableAliases = allAvailableAliases.ConvertAll<string>(a => a.ToLower());

            using (IDbConnection connection = _dbConnectionFactory.GetDbConnection())
            {
                // The list is passed as an array so it binds to the = any(@allAliases) array
                // comparison.
                CoreDBpeopleCountData row = await connection.QueryFirstOrDefaultAsync<CoreDBpeopleCountData>(GetEndPointPeopleCountQueryString(), new { allAliases = allAvailableAliases.ToArray() }, commandTimeout: 30);

                if (row == null)
                {
                    _logger.JalviviaError($"Endpoint with the alias {allAvailableAliases[0]} probably does not have a people counter but client app asked for readings!");
                    return -10;
                }

                // A reading older than two hours is only logged; its value is still returned.
                if (row.SensorTime < DateTime.UtcNow.AddHours(-2))
                {
                    _logger.JalviviaInformation($"Sensor data for End-point with one of the aliases {allAvailableAliases[0]} is more than 2 hours old!");
                }

                // Int32.Parse throws on a non-numeric value, and the catch then returns -20.
                return Int32.Parse(row.Value);
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Could not get people count {ex}");
        }

        return -20; //Exception
    }
    public Task<ExtendMeetingResponse> GetMaxExtensionTime(string id)
    {
        throw new NotImplementedException("Not supported");
    }

    public Task<ExtendMeetingResponse> ExtendMeeting(string id, int minutes, bool notifyOrganizer = true)
    {
        throw new NotImplementedException("Not supported");
    }


    public Task InviteParticipants(string meetingId, string username, List<string> inviteeURLs)
    {
        throw new NotImplementedException("Not supported in test yet");
    }
}
