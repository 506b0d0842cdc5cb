/*
 * Checks GatewayPayloadRequest_v2 bodies with FluentValidation, in three named rule sets: create,
 * update and delete_or_status. Every rule sits inside a rule set, so a caller must name one; a
 * plain run checks nothing. Each set compares TenantId with the "TenantId" item in the current
 * HttpContext, so validation must run inside a request where that item is already set.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.FC.ProvisioningAPI.Models;
using System;

namespace DorviLia.FC.ProvisioningAPI.InputValidators;
public class GatewayPayloadRequestValidator_v2 : AbstractValidator<GatewayPayloadRequest_v2> {

    /// <summary>
    /// These caps are used by both create and update, and they are also passed to the message
    /// helpers, so the reported maximum always matches the rule.
    /// </summary>
    public const int MaxlengthMeetingId = 100;
    public const int MaxlengthMeetingPassword = 100;
    public const int MaxlengthMeetingUrl = 2048;

    /// <summary>
    /// The rule lambdas keep httpContextAccessor and read HttpContext when validation runs, not
    /// when the validator is built, so each run sees its own request's tenant.
    /// </summary>
    public GatewayPayloadRequestValidator_v2(IHttpContextAccessor httpContextAccessor) {

        RuleSet("create", () => {

            RuleFor(x => x.PlannedEndAt_utc).NotNull();
            RuleFor(x => x.PlannedStartAt_utc).NotNull();

            // The HasValue guard leaves a null value to the NotNull rule above, so a missing time
            // fails only once. The offset must be exactly zero, so a +02:00 value fails even if it
            // is the same instant as a UTC value.
            RuleFor(x => x.PlannedStartAt_utc).Custom((date, context) => {
                if(date.HasValue) {
                    if(date.Value.Offset != TimeSpan.Zero) {
                        context.AddFailure($"PlannedStartAt_utc datetime is required to have offset to 0.");
                    }
                }
            });

            RuleFor(x => x.PlannedEndAt_utc).Custom((date, context) => {
                if(date.HasValue) {
                    if(date.Value.Offset != TimeSpan.Zero) {
                        context.AddFailure($"PlannedEndAt_utc datetime is required to have offset to 0.");
                    }
                }
            });

            RuleFor(x => x.PlannedStartAt_utc).LessThanOrEqualTo(x => x.PlannedEndAt_utc)
                .WithMessage(x => $"PlannedStartAt_utc ({x.PlannedStartAt_utc}) must be before PlannedEndAt_utc ({x.PlannedEndAt_utc})");

            RuleFor(x => x.MeetingTypeIdentifier).Must(x => ConnectMeetingTypeIdentifier.IsValidForProvisioning(x));

            // If no tenant item is stored, the lookup yields null, so every TenantId fails the
            // comparison.
            RuleFor(x => x.TenantId).NotEmpty().Must(x => x == httpContextAccessor.HttpContext.Items["TenantId"]?.ToString())
                .WithMessage(x => $"TenantId ({x.TenantId}) must match the tenantId in the token");

            // When there is no URL, MeetingId becomes required; when a URL is given, ID and
            // password only have length caps. WithMessage attaches only to MaximumLength, the last
            // validator in each chain, so NotEmpty keeps FluentValidation's default text.
            When(x => x.MeetingURL == null, () => {

                RuleFor(x => x.MeetingId).NotEmpty().MaximumLength(MaxlengthMeetingId)
                    .WithMessage(x => GetTooLongMessage(x.MeetingId, MaxlengthMeetingId));

                // GoogleMeet meetings may leave out the password, but every other meeting type
                // must supply a non-empty one.
                When(x => x.MeetingTypeIdentifier == "GoogleMeet", () => {
                    RuleFor(x => x.MeetingPassword).MaximumLength(MaxlengthMeetingPassword)
                        .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword, MaxlengthMeetingPassword));
                }).Otherwise(() => {
                    RuleFor(x => x.MeetingPassword).NotNull().NotEmpty().MaximumLength(MaxlengthMeetingPassword)
                        .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword, MaxlengthMeetingPassword));
                });

            }).Otherwise(() => {

                // MeetingURL is non-null on this branch, so NotEmpty here only rejects an empty or
                // whitespace string.
                RuleFor(x => x.MeetingURL).NotEmpty().MaximumLength(MaxlengthMeetingUrl)
                    .WithMessage(x => GetTooLongMessage(x.MeetingURL, MaxlengthMeetingUrl));

                RuleFor(x => x.MeetingId).MaximumLength(MaxlengthMeetingId)
                    .WithMessage(x => GetTooLongMessage(x.MeetingId, MaxlengthMeetingId));

                RuleFor(x => x.MeetingPassword).MaximumLength(MaxlengthMeetingPassword)
                    .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword, MaxlengthMeetingPassword));

            });
        });

        // Update drops the meeting-type check and requires none of URL, ID or password; when one
        // of them is present, it is only length-capped.
        RuleSet("update", () => {
            RuleFor(x => x.PlannedEndAt_utc).NotNull();
            RuleFor(x => x.PlannedStartAt_utc).NotNull();
            RuleFor(x => x.PlannedStartAt_utc).Custom((date, context) => {
                if(date.HasValue) {
                    if(date.Value.Offset != TimeSpan.Zero) {
                        context.AddFailure($"PlannedStartAt_utc datetime is required to have offset to 0.");
                    }
                }
            });

            RuleFor(x => x.PlannedEndAt_utc).Custom((date, context) => {
                if(date.HasValue) {
                    if(date.Value.Offset != TimeSpan.Zero) {
                        context.AddFailure($"PlannedEndAt_utc datetime is required to have offset to 0.");
                    }
                }
            });
            RuleFor(x => x.PlannedStartAt_utc).LessThanOrEqualTo(x => x.PlannedEndAt_utc)
                .WithMessage(x => $"PlannedStartAt_utc ({x.PlannedStartAt_utc}) must be before PlannedEndAt_utc ({x.PlannedEndAt_utc})");

            RuleFor(x => x.TenantId).NotEmpty().Must(x => x == httpContextAccessor.HttpContext.Items["TenantId"]?.ToString())
                .WithMessage(x => $"TenantId ({x.TenantId}) must match the tenantId in the token");

            RuleFor(x => x.MeetingURL).MaximumLength(MaxlengthMeetingUrl)
                .WithMessage(x => GetTooLongMessage(x.MeetingURL, MaxlengthMeetingUrl));

            RuleFor(x => x.MeetingId).MaximumLength(MaxlengthMeetingId)
                .WithMessage(x => GetTooLongMessage(x.MeetingId, MaxlengthMeetingId));

            RuleFor(x => x.MeetingPassword).MaximumLength(MaxlengthMeetingPassword)
                .WithMessage(x => GetTooLongMessageSecret(x.MeetingPassword, MaxlengthMeetingPassword));

        });

        // Here TenantId uses NotNull, not NotEmpty, so an empty string goes on to the token
        // comparison.
        RuleSet("delete_or_status", () => {
            RuleFor(x => x.Id).NotNull();
            RuleFor(x => x.TenantId).NotNull().Must(x => x == httpContextAccessor.HttpContext.Items["TenantId"]?.ToString())
                .WithMessage(x => $"TenantId ({x.TenantId}) must match the tenantId in the token");
        });
    }

    /// <summary>
    /// This helper is only reached after a MaximumLength failure, so value is non-null and longer
    /// than maxLength. For example, maxLength 100 gives cutMax 110: a 150-character ID reports "Too
    /// long by 50" and its first 110 characters, with the "[CUT]" marker passed to GetFirstX, while
    /// a 105-character ID is shown whole.
    /// </summary>
    private string GetTooLongMessage(string value, int maxLength) {
        int cutMax = maxLength + 10;
        string ret = $"Too long by {value.Length - maxLength}, has length {value?.Length}, max allowed is {maxLength}.{Environment.NewLine}";
        if(value.Length > cutMax) {
            return $"{ret}First {cutMax} characters: '{TextHelper.GetFirstX(value, cutMax, "[CUT]")}'";
        }
        else {
            return $"{ret}Actual value: '{value}'";
        }
    }

    /// <summary>
    /// The length figures are the same as in GetTooLongMessage, but the raw password is never
    /// included, only what TextHelper.SecretForLogging returns.
    /// </summary>
    private string GetTooLongMessageSecret(string value, int maxLength) {
        string ret = $"Too long by {value.Length - maxLength}, has length {value?.Length}, max allowed is {maxLength}.{Environment.NewLine}Obfuscated value: '{TextHelper.SecretForLogging(value)}'";
        return ret;
    }
}
