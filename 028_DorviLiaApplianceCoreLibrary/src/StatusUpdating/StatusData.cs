/*
 * Holds one status event's key, type, value and message, plus the times of its first and last
 * occurrence and how often it occurred.
 */
using System;

namespace DorviLia.Appliance.Core.Library.StatusUpdating {
	public class StatusData {
		public string EventKey {get;set;}
		public string EventType {get;set;}
		public string EventValue {get;set;}
		public string EventMessage {get;set;}

		public DateTime FirstOccurrence {get;set;}
		public DateTime LastOccurrence {get;set;}
		public int Occurrences {get;set;}
	}
}
