/*
 * Validates one item of a bulk gateway save, with every rule inside the "bulksave" rule set, so
 * FluentValidation runs them only when a caller asks for that set. Planned start and end times
 * must be present, carry a zero UTC offset and be in order. The meeting type must pass
 * ConnectMeetingTypeIdentifier.IsValidForProvisioning. Which of meeting URL, id and password are
 * required depends on whether a URL was given and on the meeting type, and length failures get
 * text from the two private helpers.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.FC.ProvisioningAPI.Models.Provisioning.v3;

namespace DorviLia.FC.ProvisioningAPI.InputValidators
{
    public class BulkSaveGatewayInputItemV3Validator : AbstractValidator<SaveGatewayBulkInputItemV3>
    {
        /// <summary>
        /// Length caps shared by the rules and their too-long messages: 100 characters for ids and
        /// passwords, 2048 for URLs.
        /// </summary>
        private const int MaxlengthMeetingId = 100;
        private const int MaxlengthMeetingPassword = 100;
        private const int MaxlengthMeetingUrl = 2048;

        public BulkSaveGatewayInputItemV3Validator(IHttpContextAccessor httpContextAccessor)
        {
            RuleSet("bulksave", () =>
            {
                RuleFor(x => x.PlannedEndAtUtc).NotNull();
                RuleFor(x => x.PlannedStartAtUtc).NotNull();

                // Only the offset is checked, not the instant: 10:00+02:00 fails even though it
                // names a valid moment, while 08:00+00:00 passes. A null value is left to the
                // NotNull rule above.
                RuleFor(x => x.PlannedStartAtUtc).Custom((date, context) =>
                {
                    if (date.HasValue)
                    {
                        if (date.Value.Offset != TimeSpan.Zero)
                        {
                            context.AddFailure("PlannedStartAtUtc datetime is required to have offset to 0.");
                        }
                    }
                });

                RuleFor(x => x.PlannedEndAtUtc).Custom((date, context) =>
                {
                    if (date.HasValue)
                    {
                        if (date.Value.Offset != TimeSpan.Zero)
                        {
                            context.AddFailure("PlannedEndAtUtc datetime is required to have offset to 0.");
                        }
                    }
                });


                // The comparison is inclusive, so equal start and end times pass.
                RuleFor(x => x.PlannedStartAtUtc)
                    .LessThanOrEqualTo(x => x.PlannedEndAtUtc)
                    .WithMessage(x => $"PlannedStartAt_utc ({x.PlannedStartAtUtc}) must be before PlannedEndAt_utc ({x.PlannedEndAtUtc})");

                RuleFor(b => b.MeetingTypeIdentifier)
                    .Must(ConnectMeetingTypeIdentifier.IsValidForProvisioning);

                // Without a URL the meeting must be identified by id and password; with a URL
                // those two become optional and only their length is capped.
                When(x => x.MeetingUrl == null, () =>
                {
                    RuleFor(b => b.MeetingId)
                        .NotEmpty()
                        .MaximumLength(MaxlengthMeetingId)
                        .WithMessage(x => GetTooLongMessage(x.MeetingId!, MaxlengthMeetingId));

                    // For GoogleMeet a missing or empty password is accepted and only an over-long
                    // one fails; every other meeting type needs a non-empty password.
                    When(x => x.MeetingTypeIdentifier == "GoogleMeet", () =>
                    {
                        RuleFor(b => b.MeetingPassword)
                            .MaximumLength(MaxlengthMeetingPassword)
                            .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword!, MaxlengthMeetingPassword));
                    }).Otherwise(() =>
                    {
                        // WithMessage replaces only the MaximumLength failure text; NotNull and
                        // NotEmpty keep FluentValidation's default messages.
                        RuleFor(b => b.MeetingPassword)
                            .NotNull()
                            .NotEmpty()
                            .MaximumLength(MaxlengthMeetingPassword)
                            .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword!, MaxlengthMeetingPassword));
                    });
                }).Otherwise(() =>
                {
                    // An empty-string URL is not null, so it selects this branch and then fails
                    // NotEmpty here.
                    RuleFor(b => b.MeetingUrl)
                        .NotEmpty()
                        .MaximumLength(MaxlengthMeetingUrl)
                        .WithMessage(x => GetTooLongMessage(x.MeetingUrl!, MaxlengthMeetingUrl));

                    RuleFor(b => b.MeetingId)
                        .MaximumLength(MaxlengthMeetingId)
                        .WithMessage(x => GetTooLongMessage(x.MeetingId!, MaxlengthMeetingId));

                    RuleFor(b => b.MeetingPassword)
                        .MaximumLength(MaxlengthMeetingPassword)
                        .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword!, MaxlengthMeetingPassword));
                });
            });
        }

        /// <summary>
        /// With maxLength 100, firstX is 110. A 150-character value reports 'Too long by 50, has
        /// length 150, max allowed is 100.' followed by its first 110 characters taken through
        /// GetFirstX. A 105-character value is echoed whole.
        /// </summary>
        private string GetTooLongMessage(string value, int maxLength)
        {
            var firstX = maxLength + 10;

            var errorMessage = $"Too long by {value.Length - maxLength}, has length {value?.Length}, max allowed is {maxLength}.{Environment.NewLine}";
            var showFirst = value.Length > firstX;
            if (showFirst)
            {
                errorMessage += $"First {firstX} characters: '{value!.GetFirstX(firstX, "[..]")}'";
            }
            else
            {
                errorMessage += $"Actual value: '{value}'";
            }
            return errorMessage;
        }
        /// <summary>
        /// Gives the same length report as GetTooLongMessage, but shows the value only as returned
        /// by TextHelper.SecretForLogging, never raw.
        /// </summary>
        private string GetTooLongMessageSecret(string value, int maxLength)
        {
            var errorMessage = $"Too long by {value.Length - maxLength}, has length {value?.Length}, max allowed is {maxLength}.{Environment.NewLine}";
            errorMessage += $"Obfuscated value: '{TextHelper.SecretForLogging(value)}'";

            return errorMessage;
        }
    }
}
