/*
 * Reads, saves, deletes and purges meeting rows in PostgreSQL through Dapper, taking a new
 * connection from the injected factory on each call. Lookups by external identifier first resolve
 * the internal Guid, then load the full meeting on that same connection through the
 * connection-taking overload. GetMeetings fetches meetings, identifiers and entry points in one
 * round trip and joins them in memory by meeting AutoId. Saving wraps the insert in an ambient
 * TransactionScope, so it rolls back unless completed. Url lookups narrow time-filtered matches
 * until exactly one meeting remains.
 */
using System.Data;
using System.Transactions;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database;

public class CoreMeetingRepository : CoreMeetingRepositoryBase {
	private readonly ILogger<CoreMeetingRepository> _logger;

	/// <summary>
	/// Starting slack for Search_uri, in hours; the loop counts it down to 0.
	/// </summary>
	public const int SearchUrl2_SLACK_IN_HOURS = 48;

	private IDbConnectionFactory DbConnectionFactory { get; }

	public CoreMeetingRepository(
		IDbConnectionFactory dbConnectionFactory,
		ILogger<CoreMeetingRepository> logger
	) {
		DbConnectionFactory = dbConnectionFactory;
		_logger = logger;
	}


	/// <summary>
	/// Deletes meetings whose end date is on or before today minus days2keep; for example, with
	/// days2keep 15 on the 20th, meetings ending on the 5th or earlier go. Any failure is only
	/// logged as a warning and swallowed, so callers never learn that the purge failed.
	/// </summary>
	public void PurgeDatabase(int days2keep = 15) {
		try {
			var sql = $"delete from telvaro.meeting where endtime::date <= current_date - interval '{days2keep}' day";
			using (var dbConnection = DbConnectionFactory.GetDbConnection()) {
				dbConnection.Open();
				var count = dbConnection.Execute(sql);
				if (count > 0) {
					_logger.JalviviaDebug($"Purged {count} meetings in syngerycore-database.");
				} else {
					_logger.JalviviaDebug($"Was nothing to purge in syngerycore-database.");
				}
			}
		} catch (Exception exception) {
			_logger.JalviviaWarning(exception, "PurgeDatabase of telvaro-meetingdata failed with: " + exception.Message + ".");
		}
	}

	public CoreMeeting? GetMeeting_bySynergykey(
		Guid meetingAutoid
	) {
		using (var dbConnection = DbConnectionFactory.GetDbConnection()) {
			return GetMeeting_bySynergykey(dbConnection, meetingAutoid);
		}
	}


	/// <summary>
	/// SingleOrDefault throws if the identifier query returns more than one Guid; no row yields
	/// Guid.Empty, and the method then returns null without a second query.
	/// </summary>
	public CoreMeeting? GetMeeting_byExternalIdentifier(
		string? meetingsource,
		string key
	) {
		var autoid = Guid.Empty;
		var parameters = new {
			meetingsource,
			key
		};
		using (var dbConnection = DbConnectionFactory.GetDbConnection()) {
			autoid = dbConnection
				.Query<Guid>(
					sql_GetMeetingByExternalIdentifier,
					parameters
				)
				.SingleOrDefault();
			if (autoid != Guid.Empty) {
				return GetMeeting_bySynergykey(dbConnection, autoid);
			} else {
				return null;
			}
		}
	}


	public async Task<CoreMeeting?> GetMeeting_byExternalIdentifierAsync(
		string meetingsource,
		string key
	) {
		var autoid = Guid.Empty;
		var parameters = new {
			meetingsource,
			key
		};
		using (var dbConnection = DbConnectionFactory.GetDbConnection()) {
			autoid = (await dbConnection.QueryAsync<Guid>(
				sql_GetMeetingByExternalIdentifier,
				parameters
			)).SingleOrDefault();
			if (autoid != Guid.Empty) {
				return await GetMeeting_bySynergykeyAsync(dbConnection, autoid);
			} else {
				return null;
			}
		}
	}

	/// <summary>
	/// QueryFirstOrDefault gives null when no row matches, so the initial empty string is always
	/// overwritten.
	/// </summary>
	public string? GetTeamsLinkFromVideoconferenceUri(
		string sipuri
	) {
		var teams = "";
		var parameters = new { sipuri };
		using (var dbConnection = DbConnectionFactory.GetDbConnection()) {
			teams = dbConnection
				.QueryFirstOrDefault<string>(
					sql_GetTeamsLinkFromVideoconferenceUri,
					parameters
				);
		}
		return teams;
	}

	public List<CoreMeeting> GetMeetings(
		DateTimeOffset searchRangeStart,
		DateTimeOffset searchRangeEnd
	) {
		var parameters = new {
			SearchRangeStart = searchRangeStart,
			SearchRangeEnd = searchRangeEnd,
		};
		IEnumerable<CoreMeeting> coreMeetings = null;
		IEnumerable<ExternalMeetingidentifier> externalMeetingidentifiers = null;
		IEnumerable<MeetingEntrypoint> meetingEntrypoints = null;
		using (var dbConnection = DbConnectionFactory.GetDbConnection()) {
			// The three result sets must be read in this order. Passing true buffers each one, so
			// the sequences stay usable after the connection is disposed.
			using (var multi = dbConnection.QueryMultiple(sql_GetMeetingsByStartEnd, parameters)) {
				coreMeetings = multi.Read<CoreMeeting>(true);
				externalMeetingidentifiers = multi.Read<ExternalMeetingidentifier>(true);
				meetingEntrypoints = multi.Read<MeetingEntrypoint>(true);
			}
		}

		// Group external identifiers by their parent's AutoId
		var dictExternalMeetingidentifier =
			externalMeetingidentifiers
				.GroupBy(x => x.Meeting_AutoId)
				.ToDictionary(
					x => x.Key, x => x
				);

		// Group meeting entry points by their parent's AutoId
		var dictMeetingEntryPoints =
			meetingEntrypoints
				.GroupBy(x => x.Meeting_AutoId)
				.ToDictionary(
					x => x.Key, x => x
				);

		// Map them to their parent
		foreach (var meeting in coreMeetings) {
			// The null-forgiving AutoId access throws if a meeting row comes back without an
			// AutoId. Meetings with no matching group keep their existing property values.
			if (dictExternalMeetingidentifier.ContainsKey(meeting.AutoId!.Value))
				meeting.ExternalMeetingidentifiers =
					dictExternalMeetingidentifier[meeting.AutoId!.Value].ToList();
			if (dictMeetingEntryPoints.ContainsKey(meeting.AutoId!.Value)) {
				// Only the first entry point of a group is kept. The restore step runs only when
				// an entry point was found.
				meeting.MeetingEntrypoint =
					dictMeetingEntryPoints[meeting.AutoId!.Value].FirstOrDefault();
				RestoreVmrMeetingEntrypoint(meeting);
			}
		}
		// Output the list
		return coreMeetings.ToList();
	}



	/// <summary>
	/// Blocks the calling thread until the async save finishes, and rethrows its exception.
	/// </summary>
	public Guid SaveMeetingIgnoresMeetingentrpoints(
		CoreMeeting meeting,
		RelateddeletelogicEnum meetingidentifierLogic = RelateddeletelogicEnum.KeepMissing
	) {
		return SaveMeetingAsyncIgnoresMeetingentrypoints(
			meeting,
			meetingidentifierLogic
		).GetAwaiter().GetResult();
	}


	public async Task<Guid> SaveMeetingAsyncIgnoresMeetingentrypoints(
		CoreMeeting meeting,
		RelateddeletelogicEnum meetingidentifierLogic = RelateddeletelogicEnum.KeepMissing
	) {
		if (meeting == null) {
			throw new Exception("Unable to save meeting, was null");
		}

		// Ready for async queries
		using (var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled)) {
			// Async flow is enabled so the ambient transaction follows the awaits, and a
			// connection created inside the scope can enlist in it.
			using (var connection = DbConnectionFactory.GetDbConnection()) {
				var stored = await InsertMeetingIgnoresMeetingentrpoints(connection, meeting, meetingidentifierLogic);
				// Complete must come before the scope is disposed. Any exception thrown from the
				// insert skips it, so the work is rolled back.
				transaction.Complete(); // Mark as successful
				return stored;
			} // This disposes the connection
		} // If Complete() wasn't called, everything rolls back here
	}

	// Returns false if no meeting was deleted.
	public bool TryDeleteMeeting_bySynergykey(
		Guid autoid,
		DeletereasonEnum reason
	) {
		var rowsAffected = 0;
		using (var dbConnection = DbConnectionFactory.GetDbConnection()) {
			// Any affected-row count of one or more returns true; zero means no meeting had that
			// AutoId.
			rowsAffected = dbConnection.Execute(
				sql_DeleteMeetingByInternalIdentifier,
				new { AutoId = autoid }
			);
		}
		if (rowsAffected < 1) {
			return false;
		} else {
			return true;
		}
	}

	#region Meeting lookup - back from url back link

	/// <summary>
	/// Row shape for the url search, filled by Dapper from columns with matching names.
	/// </summary>
	private class uri2url {
		public Guid autoid { get; set; }
		public DateTimeOffset? starttime { get; set; }
		public DateTimeOffset? endtime { get; set; }
		public string url { get; set; }
		public string uri { get; set; }
	}

	public CoreMeeting? Search_url2coremeeting(
		string url
	) {
		var uri2url = Search_uri(url);
		// A missing match or a null uri gives null. Otherwise the meeting is reloaded by autoid on
		// a new connection.
		if (uri2url?.uri is null) {
			return null;
		}

		return GetMeeting_bySynergykey(uri2url.autoid);
	}

	public string? Search_url2uri(
		string url
	) {
		return Search_uri(url)?.uri;
	}

	/// <summary>
	/// Look up the url among the conference entry points and filter the matches on meeting time,
	/// starting with 48 hours of slack before start and after end and narrowing it hour by hour
	/// until exactly one candidate is left.
	/// </summary>
	/// <param name="url"></param>
	/// <returns></returns>
	/// <exception cref="Exception"></exception>
	private uri2url? Search_uri(
		string url
	) {
		var parameters = new { pattern = url };
		List<uri2url> matches;
		using (var dbConnection = DbConnectionFactory.GetDbConnection()) {
			matches = dbConnection
				.Query<uri2url>(
					_sqlSearchUrl,
					parameters
				)
				.ToList();
		}

		// No match
		if (matches.Count == 0) {
			return null;
		}

		var loops = matches.Count;
		List<uri2url> satisfied = null;

		// Rows lacking a start or end time never pass the filter. Example: three rows match the
		// url; at 48 hours of slack all three pass, and at 10 hours only one does, so that one is
		// returned. If none pass at the first, widest slack, the result is null.
		for (var slack = SearchUrl2_SLACK_IN_HOURS; slack >= 0; slack--) {
			satisfied = matches
				.Where(
					d => d.starttime.HasValue && d.endtime.HasValue &&
						DateTime.UtcNow >= d.starttime.Value.AddHours(-slack) &&
						DateTime.UtcNow <= d.endtime.Value.AddHours(slack)
				)
				.ToList();

			switch (satisfied.Count) {
				case 0:
					// No match within the widest slack: nothing to find
					if (slack == SearchUrl2_SLACK_IN_HOURS) {
						return null;
					}

					// Reached when an earlier, wider slack still had several candidates but this
					// narrower one has none, so no single meeting can be chosen.
					throw new Exception($"Went from {loops} matches to 0 without getting a single match, when filtering with 48-0 hours narrowing slack on starttime and endtime (was using {slack} when getting 0 matches), for the URL '{url}'.");
				case 1:
					// One hit is a unique wanted state. Log and exit
					this._logger.JalviviaDebug($"Found a unique hit when filtering with {slack} hours slack on starttime and endtime.");
					return satisfied.First();
				// With several candidates the loop tightens the slack by one hour. If several
				// still remain at 0 hours, the loop ends and the exception below is thrown.
				default:
					// More than one hit: narrow the slack and try again
					break;
			}
		}

		// If we get here, no unique match was found
		throw new Exception($"Was not able to find a unique match for the url '{url}', with 24 to 0 hours slack on meetingtime. Still had {satisfied?.Count} matches when using exact meeting times.");
	}

	/// <summary>
	/// Values are numbered from 0 in declaration order.
	/// </summary>
	public enum DeletereasonEnum {
		DeletedInCalendarsystem = 0,
		ForceIt,
		Moderator
	}

	#endregion
}
