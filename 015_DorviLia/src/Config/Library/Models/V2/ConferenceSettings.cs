/*
 * Holds the texts, display modes and timing for end-of-conference messages. Free-text fields carry
 * input validation attributes. ShowWarningsBeforeMinutes is stored as a string and checked twice:
 * Required rejects a missing value and ValidateWarningMinutes requires a comma-separated list of
 * integers. GetHashCode combines every property.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.V2
{
	public class ConferenceSettings
	{
		[Display(Name = "Conference end warning text")]
		[StigInputValidation]
		public string EndWarningText { get; set; } = "";

		[Display(Name = "Conference ending text")]
		[StigInputValidation]
		public string EndingText { get; set; } = "";

		[Display(Name = "Conference cancelled text")]
		[StigInputValidation]
		public string CancelledText { get; set; } = "";

		[Display(Name = "Enable end of conference warnings")]
		public bool Enabled { get; set; }

		[Display(Name = "Message display duration (seconds)")]
		public int MessageDisplayDurationSeconds { get; set; }

		[Display(Name = "Message display mode in video")]
		public bool MessageDisplayModeInVideo { get; set; }

		[Display(Name = "Message display mode in chat")]
		public bool MessageDisplayModeInChat { get; set; }

		[Display(Name = "Show warnings (minutes before end)")]
		[StigInputValidation]
		[Required(ErrorMessage = "Enter a comma-separated list of integers, for example 1,3,5,10.")]
		[CustomValidation(typeof(ConferenceSettings), nameof(ValidateWarningMinutes))]
		public string ShowWarningsBeforeMinutes { get; set; } = "1,3,5,10";

		[Display(Name = "End of conference warnings are relative to")]
		[StigInputValidation]
		public string EndOfConferenceWarningsAreRelativeTo { get; set; } = "";

		[Display(Name = "Meeting manager display name")]
		[StigInputValidation]
		public string MeetingManagerDisplayName { get; set; } = "";

		/// <summary>
		/// The value is split on commas and every piece must parse as an integer. For example,
		/// "1,3,5,10" gives four pieces and passes, while "1,,5" has an empty piece and fails.
		/// NumberStyles.Integer allows surrounding spaces and a sign, so "1, 3" and "-2" pass. The
		/// invariant culture keeps the result independent of the server locale.
		/// </summary>
		public static System.ComponentModel.DataAnnotations.ValidationResult ValidateWarningMinutes(string value)
		{
			if (string.IsNullOrWhiteSpace(value) || value.Split(',')
				.Any(item => !int.TryParse(item, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)))
			{
				return new(
					"Enter a comma-separated list of integers, for example 1,3,5,10.",
					[nameof(ShowWarningsBeforeMinutes)]);
			}
			return ValidationResult.Success;
		}

		public override int GetHashCode()
		{
			HashCode hash = new HashCode();
			hash.Add(Enabled);
			hash.Add(EndWarningText);
			hash.Add(EndingText);
			hash.Add(CancelledText);
			hash.Add(MessageDisplayDurationSeconds);
			hash.Add(MessageDisplayModeInVideo);
			hash.Add(MessageDisplayModeInChat);
			hash.Add(ShowWarningsBeforeMinutes);
			hash.Add(EndOfConferenceWarningsAreRelativeTo);
			hash.Add(MeetingManagerDisplayName);
			return hash.ToHashCode();
		}
	}
}
