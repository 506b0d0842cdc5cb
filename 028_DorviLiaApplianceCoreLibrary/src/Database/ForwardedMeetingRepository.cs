/*
 * Stores and looks up forwarded-meeting rows in telvaro.forwardedmeeting through Dapper, opening a
 * fresh connection from the injected factory for each call and disposing it when the method
 * returns. Lookup matches a room and a meeting identifier. Saving inserts or updates depending on
 * whether the model already has a database id. Cleanup removes rows by end time.
 */
using Dapper;

using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.Appliance.Core.Library.Database;

/// <summary>
/// Dapper-based repository for ForwardedMeeting.
/// </summary>
public class ForwardedMeetingRepository
{
    private readonly IDbConnectionFactory dbConnectionFactory;

    public ForwardedMeetingRepository(IDbConnectionFactory dbConnectionFactory)
    {
        this.dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Returns ForwardedMeeting for the given GraphMessageEntity.
    /// </summary>
    public ForwardedMeeting? GetForwardedMeeting(GraphMessage gme)
    {
        using var conn = this.dbConnectionFactory.GetDbConnection();

        string query = "SELECT * FROM telvaro.forwardedmeeting WHERE roomaddress = @roomAddress AND cleanglobalobjectid = @cleanglobalobjectid";

        // For recurring meetings the match is narrowed to the occurrence with this start time; for
        // other meetings StartTime is still passed but the query ignores it. QuerySingleOrDefault
        // returns null when nothing matches and throws if more than one row does.
        if (gme.IsRecurring)
        {
            query += " AND starttime = @starttime";
        }

        return conn.QuerySingleOrDefault<ForwardedMeeting>(query, new { gme.CleanGlobalObjectId, gme.RoomAddress, gme.StartTime });
    }

    /// <summary>
    /// Saves ForwardedMeeting.
    /// </summary>
    public int SaveForwardedMeeting(ForwardedMeeting fm)
    {
        using var conn = this.dbConnectionFactory.GetDbConnection();
        string query;

        // An Id of 0 marks a row not yet stored: the insert lets the database assign the id and
        // hands it back through RETURNING.
        if (fm.Id == 0)
        {
            //// db autoincremented, need to return id; 
            query = @"
                    INSERT INTO telvaro.forwardedmeeting (cleanglobalobjectid, scheduledmeetingid, subject, starttime, endtime, roomaddress, organizeraddress, wasforwarded, forwardedbyaddresses, response, modified)
                    VALUES (@cleanglobalobjectid, @scheduledmeetingid, @subject, @starttime, @endtime, @roomaddress, @organizeraddress, @wasforwarded, @forwardedbyaddresses, @response, now())
                    RETURNING id";
        }
        else
        {
            // Updates by id without touching cleanglobalobjectid or roomaddress; if no row has
            // that id, RETURNING yields nothing and QuerySingle throws.
            query = @"
                    UPDATE telvaro.forwardedmeeting
                    SET scheduledmeetingid = @scheduledmeetingid, subject = @subject, starttime = @starttime, endtime = @endtime, organizeraddress = @organizeraddress, wasforwarded = @wasforwarded, 
                        forwardedbyaddresses = @forwardedbyaddresses, response = @response, modified = now()
                    WHERE id = @id
                    RETURNING id";
        }

        return conn.QuerySingle<int>(query, fm);
    }

    /// <summary>
    /// Saves the scheduled meeting ID.
    /// </summary>
    public void SaveScheduledMeetingId(ForwardedMeeting forwardedMeeting, string scheduledMeetingId)
    {
        using var conn = this.dbConnectionFactory.GetDbConnection();
        string query = "UPDATE telvaro.forwardedmeeting SET scheduledmeetingid = @scheduledMeetingId, modified = now() WHERE id = @id";
        conn.Execute(query, new { scheduledMeetingId, forwardedMeeting.Id });
    }

    /// <summary>
    /// Deletes old forwarded meetings that ended before given threshold.
    /// </summary>
    public int DeleteOldForwardedMeetings(TimeSpan deleteOldDataThreshold)
    {
        using var conn = this.dbConnectionFactory.GetDbConnection();
        // Example: a threshold of 30 days taken at noon UTC removes every row whose endtime is
        // earlier than noon UTC 30 days before; the returned value is the number of deleted rows.
        DateTime deleteThreshold = DateTime.UtcNow.Add(-deleteOldDataThreshold);
        string query = @"DELETE FROM telvaro.forwardedmeeting WHERE endtime < @deleteThreshold";
        return conn.Execute(query, new { deleteThreshold });
    }
}
