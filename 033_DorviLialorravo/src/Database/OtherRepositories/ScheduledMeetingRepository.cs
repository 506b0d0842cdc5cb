/*
 * Finds the id of a scheduled meeting that lists a given endpoint alias among its participants and
 * is running at a given time, reading from synergyjoin.legacydbstructure.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.lorravo.Database.OtherRepositories;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class ScheduledMeetingRepository
{
    IDbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<ScheduledMeetingRepository> _logger;
    private Config Config { get; set; }

    public ScheduledMeetingRepository(IConfig<Config> config, IDbConnectionFactory dbConnectionFactory, ILogger<ScheduledMeetingRepository> logger)
    {
        Config = (Config)config;
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
    }

    public async Task<string?> GetScheduledMeetingIdWithParticipantAtTime(string endpointAlias, DateTime time)
    {
        try
        {
            // The participant list, with both sides passed through synergyjoin.lowercase_array,
            // must contain the alias. The time must fall in the range from starttime to endtime,
            // which PostgreSQL by default includes at the start and excludes at the end. Only the
            // first column, the id, is returned.
            var sql = @"
                SELECT content ->> 'Id' as id, hash
                FROM synergyjoin.legacydbstructure
                WHERE synergyjoin.lowercase_array(participantemails) @> synergyjoin.lowercase_array(array[@endpointAlias])
                AND @time::timestamptz <@ TSTZRANGE(starttime, endtime);";
            
            using var db = _dbConnectionFactory.GetDbConnection();

            var meetingid = await db.QueryFirstOrDefaultAsync<string?>
            (
                sql,
                new
                {
                    endpointAlias,
                    time
                }
            );

            return meetingid;

        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so null means either no match or a failed query.
            _logger.JalviviaError($"Could not fetch scheduled meeting id {ex}");
        }

        return null;
    }
}
