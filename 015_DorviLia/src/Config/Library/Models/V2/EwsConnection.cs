/*
 * Holds Exchange Web Services connection settings on top of CalendarConnection. Equality compares
 * Id, Name and the four EWS fields, and GetHashCode combines the same six values so that equal
 * objects hash alike. Other inherited properties are not compared.
 */
using System;
using System.ComponentModel.DataAnnotations;
using DorviLia.SourceGenerator;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.V2
{
	public class EwsConnection : CalendarConnection
	{
		[Required]
		[StringLength(2048)]
		[StigInputValidation]
		[Display(Name = "EWS URL")]
		public string EwsUrl { get; set; } = string.Empty;

		[Required]
		[StringLength(2048)]
		[StigInputValidation]
		[Display(Name = "Username")]
		public string EwsUsername { get; set; } = string.Empty;

		[StringLength(2048)]
		[StigInputValidation]
		[Display(Name = "Domain")]
		public string EwsDomain { get; set; } = string.Empty;

		[Required]
		[StringLength(2048)]
		[StigInputValidation]
		[Display(Name = "Password")]
		public string EwsPassword { get; set; } = string.Empty;

		private bool Equals(EwsConnection other)
		{
			// String == compares strings ordinally and case-sensitively, so URLs or usernames that
			// differ only in case are unequal.
			return Id == other.Id && Name == other.Name && EwsUrl == other.EwsUrl && EwsUsername == other.EwsUsername && EwsDomain == other.EwsDomain && EwsPassword == other.EwsPassword;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Requiring the exact runtime type means an instance of a derived type never equals an
			// EwsConnection, which keeps Equals symmetric.
			if (obj.GetType() != GetType()) return false;
			return Equals((EwsConnection)obj);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Id, Name, EwsUrl, EwsUsername, EwsDomain, EwsPassword);
		}
	}
}
