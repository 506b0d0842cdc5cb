/*
 * Contract for reservations that tie a meeting id to a URI for a start–end span. Remove and update
 * each have one overload taking the caller's open connection and one without.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace DorviLia.SMS.Library.Database.Repositories
{
	public interface IUriReservationsRepository
	{
		void AddReservation(IDbConnection db, string meetingId, string uri, DateTime start, DateTime end);
		void DeleteOldReservations();
		List<UriReservation> GetReservationsForUri(IDbConnection db, string uri);
		void RemoveReservation(IDbConnection db, string meetingId, string uri);
		void RemoveReservation(string meetingId, string uri);
		void UpdateReservation(IDbConnection db, string meetingId, string uri, DateTime start, DateTime end);
		void UpdateReservation(string meetingId, string uri, DateTime start, DateTime end);
	}
}
