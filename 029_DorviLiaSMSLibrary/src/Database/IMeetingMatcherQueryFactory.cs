using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library.Database;

/// <summary>
/// Every method returns query text paired with its parameter object. The two are meant to be used
/// together, since the text relies on the values the object supplies.
/// </summary>
public interface IMeetingMatcherQueryFactory
{
	/// <summary>
	/// Once a meeting has been marked with an Occurrence from Exchange, find all future occurrences using that information
	/// </summary>
	/// <param name="meeting">Meeting with Occurrence information</param>
	/// <returns>Query text and dynamic parameters as value tuple</returns>
	(string query, object parameters) GetOccurrenceQuery(Meeting meeting);

	/// <summary>
	/// Find only orphan occurrence information i.e find meetings that don't have an occurrence id and don't block this visual state
	/// </summary>
	/// <param name="meeting">Meeting with orphan occurrence information</param>
	/// <returns>Query text and dynamic parameters as value tuple</returns>
	/// <remarks>At one point, ids weren't retained once we saw them as we thought we had a better way of tracking occurrences but this query was added to catch meetings from that period that never got synced back into exchange</remarks>
	(string query, object parameters) GetOrphanOccurrenceQuery(Meeting meeting);

	/// <summary>
	/// Migrated from the old MeetingDataAccess, this might be one of the first queries written to track meetings in visual state
	/// </summary>
	/// <param name="meeting">Meeting information</param>
	/// <returns>Query text and dynamic parameters as value tuple</returns>
	/// <remarks>This query doesn't check organiser's email only subject and start time</remarks>
	(string query, object parameters) GetSingleMeetingQuery(Meeting meeting);
}
