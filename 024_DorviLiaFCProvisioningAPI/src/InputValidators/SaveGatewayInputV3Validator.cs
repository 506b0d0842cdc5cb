/*
 * Validates a gateway save request under the "save" rule set. It checks the planned times, the
 * meeting type, and the meeting details, which may come either as a URL or as an id and password.
 * Failure messages for values that are too long report by how much the limit was exceeded. Secret
 * values are passed through TextHelper.SecretForLogging instead of being shown as sent.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.FC.ProvisioningAPI.Models.Provisioning.v3;
using System;

namespace DorviLia.FC.ProvisioningAPI.InputValidators
{
    public class SaveGatewayInputV3Validator : AbstractValidator<SaveGatewayInputV3>
    {
        private const int MaxlengthMeetingId = 100;
        private const int MaxlengthMeetingPassword = 100;
        private const int MaxlengthMeetingUrl = 2048;

        public SaveGatewayInputV3Validator(IHttpContextAccessor httpContextAccessor)
        {
            // These rules run only when the caller asks for the "save" rule set. Validating
            // without naming it skips all of them.
            RuleSet("save", () =>
            {
                RuleFor(x => x.PlannedEndAtUtc).NotNull();
                RuleFor(x => x.PlannedStartAtUtc).NotNull();

                RuleFor(x => x.PlannedStartAtUtc).Custom((date, context) =>
                {
                    if (date.HasValue)
                    {
                        // Only a zero offset passes. A time such as 10:00 +02:00 fails even though
                        // it names a valid instant.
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

                RuleFor(x => x.PlannedStartAtUtc).LessThanOrEqualTo(x => x.PlannedEndAtUtc).WithMessage(x => $"PlannedStartAt_utc ({x.PlannedStartAtUtc}) must be before PlannedEndAt_utc ({x.PlannedEndAtUtc})");

                RuleFor(x => x.MeetingTypeIdentifier).Must(ConnectMeetingTypeIdentifier.IsValidForProvisioning);

                // A null MeetingUrl means the meeting is identified by id and password. Any
                // non-null URL, even an empty one, selects the Otherwise branch.
                this.When(x => x.MeetingUrl == null, () =>
                {

                    RuleFor(x => x.MeetingId).NotEmpty().MaximumLength(MaxlengthMeetingId)
                    .WithMessage(x => GetTooLongMessage(x.MeetingId, MaxlengthMeetingId));

                    // For GoogleMeet the password may be absent. For every other type it is
                    // required and must not be empty.
                    this.When
                    (
                        x => x.MeetingTypeIdentifier == "GoogleMeet",
                        () =>
                        {
                            RuleFor(x => x.MeetingPassword).MaximumLength(MaxlengthMeetingPassword)
                            .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword, MaxlengthMeetingPassword));
                        }
                    )
                    .Otherwise
                    (
                        () =>
                        {
                            // WithMessage replaces only the MaximumLength message. NotNull and
                            // NotEmpty failures keep their default text.
                            RuleFor(x => x.MeetingPassword).NotNull().NotEmpty().MaximumLength(MaxlengthMeetingPassword)
                            .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword, MaxlengthMeetingPassword));
                        }
                    );
                }).Otherwise(() =>
                {
                    // With a URL present, id and password become optional but are still
                    // length-limited.
                    RuleFor(x => x.MeetingUrl).NotEmpty().MaximumLength(MaxlengthMeetingUrl)
                    .WithMessage(x => GetTooLongMessage(x.MeetingUrl, MaxlengthMeetingUrl));

                    RuleFor(x => x.MeetingId).MaximumLength(MaxlengthMeetingId)
                    .WithMessage(x => GetTooLongMessage(x.MeetingId, MaxlengthMeetingId));

                    RuleFor(x => x.MeetingPassword).MaximumLength(MaxlengthMeetingPassword)
                    .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword, MaxlengthMeetingPassword));
                });
            });
        }

        private string GetTooLongMessage(string value, int maxLength)
        {
            // Values up to ten characters over the limit are shown in full. Longer ones are cut.
            // With maxLength 100 and a 150-character value, upToCount is 110 and the message says
            // "Too long by 50", then shows the first 110 characters with the "[CUT]" marker.
            var upToCount = maxLength + 10;

            var message = $"Too long by {value.Length - maxLength}, has length {value?.Length}, max allowed is {maxLength}.{Environment.NewLine}";
            var tooLong = value.Length > upToCount;

            if (tooLong)
            {
                return $"{message}First {upToCount} characters: '{TextHelper.GetFirstX(value, upToCount, "[CUT]")}'";
            }

            return $"{message}Actual value: '{value}'";
        }

        private string GetTooLongMessageSecret(string value, int maxLength)
        {

            // Reports the length figures but shows the value only as returned by SecretForLogging.
            return $"Too long by {value.Length - maxLength}, has length {value?.Length}, max allowed is {maxLength}.{Environment.NewLine}Obfuscated value: '{TextHelper.SecretForLogging(value)}'";
        }



    }
}
