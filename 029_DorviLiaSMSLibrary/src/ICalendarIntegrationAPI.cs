/*
 * Contract a calendar back end implements: reading future meetings, incremental sync, writing
 * dial-in and token data into meeting bodies, and deleting or declining meetings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface ICalendarIntegrationAPI
	{
		List<Meeting> GetAllFutureMeeting(string alias);
		/// <summary>
		/// The cookie and the more-changes flag are passed by ref, so an implementation can hand
		/// back the next cookie and whether further changes remain.
		/// </summary>
		List<Meeting> GetUpdates(string calendarorigin, ref string syncCookie, ref bool moreChangesAvailable, bool isInitialSync);
		string GetIntegrationVersion();
		List<Endpoint> GetEndpointsPendingSync(int maxFallbackSyncCalendars);
		UpdatedMeetingResponse GetUpdatedMeetings(int syncGeneration, DateTime syncStartTime, CancellationToken cancellationToken);
		void checkAndUpdateBodywithPolycomToken(string alias, string uniqueId, string uri);
		bool SupportsHybridCalendar { get; }
		void checkAndUpdateHybridCalendarInsert(string alias, string uniqueId, string uri);
		/// <summary>
		/// Reports through bodyUpdated whether the meeting body was changed, separately from the
		/// returned result.
		/// </summary>
		bool VerifyAndUpdateCalendarWithDialInInfo(ApplicationSettings appSettings, ScheduledMeeting scheduledMeeting, string inviteMessage, out bool bodyUpdated);
		ApplicationSettings GetCurrentConfiguration();
		bool HandleNonUCMeeting(ScheduledMeeting meeting);
		void DeleteMeetingFromCalendar(string calendarId, string uniqueId);
		void DeclineMeetingInviteForCalendar(string calendarId, string uniqueId);
	}
}
