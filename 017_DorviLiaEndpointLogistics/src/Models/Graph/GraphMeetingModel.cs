using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;

namespace DorviLia.EndpointLogistics.Models.Graph
{
	public class GraphMeetingModel
	{
		public bool IsOnlineMeeting { get; set; }

		public string? Subject { get; set; }
		/// <summary>
		/// Uses the Microsoft Graph ItemBody type, which holds both the content and its content
		/// type.
		/// </summary>
		public ItemBody? Body { get; set; }
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public string? Location { get; set; }// Name of room etc.
		/// <summary>
		/// Invitees and Resources may be null as well as empty.
		/// </summary>
		public List<string>? Invitees { get; set; }
		public List<string>? Resources { get; set; } // The Email adresses of the rooms booked
	}

	public class GraphPlacesModel
	{
		public string? Id { get; set; }
		public string? EmailAddress { get; set; }
		public string? DisplayName { get; set; }
	}

	public class GraphUserModel
	{
		public string? Id { get; set; }
		public string? DisplayName { get; set; } // Name of user
		public string? Mail { get; set; } // Emailadresse of user
	
		// Used for webexbooking request.
		public string? GivenName { get; set; } // User givenname/first name
		public string? Surname { get; set; } // User surname/last name
	}

	public class OnlineMeetingTeamsCallBridge
	{
		public string? CallId { get; set; }
		public bool CallEstablished { get; set; }
		public string? CleanGlobalObjectId { get; set; }
		public string? JoinUrl { get; set; }
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
	}
}
