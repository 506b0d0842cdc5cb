/*
 * Holds a participant's first name, last name and email, all optional.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.EndpointLogistics.Models
{
	public class ParticipantModel
	{
		public string? FirstName { get; set; }

		public string? LastName { get; set; }

		public string? Email { get; set; }
	}
}
