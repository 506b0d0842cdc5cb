/*
 * Carries the outcome of a booking: meeting id, success and availability flags, and a start and
 * end time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.EndpointLogistics.Models
{
	public class BookingInfo
	{
		public string? MeetingId { get; set; }
		public bool BookingSuccessful { get; set; }
		public bool ResourceAvailableNow { get; set; }
		public bool ResourceAvailableForEntireDuration { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }

		public BookingInfo()
		{

		}

		public BookingInfo(string? meetingId, bool bookingSuccessful, bool resourceAvailableNow, bool resourceAvailableForEntireDuration, DateTime startTime, DateTime endTime)
		{
			MeetingId = meetingId;
			BookingSuccessful = bookingSuccessful;
			ResourceAvailableNow = resourceAvailableNow;
			ResourceAvailableForEntireDuration = resourceAvailableForEntireDuration;
			StartTime = startTime;
			EndTime = endTime;
		}

		/// <summary>
		/// Builds an optimistic result with every flag true and an empty meeting id.
		/// bookingDuration is in minutes, so 30 gives an end 30 minutes after the UTC start, and a
		/// negative value puts the end before the start.
		/// </summary>
		public static BookingInfo DefaultFactoryMethod(int bookingDuration)
		{
			DateTime startTime = DateTime.UtcNow;

			return new BookingInfo(
				meetingId: string.Empty,
				bookingSuccessful: true,
				resourceAvailableNow: true,
				resourceAvailableForEntireDuration: true,
				startTime: DateTime.UtcNow,
				endTime: startTime.AddMinutes(bookingDuration)
			);
		}
	}
}
