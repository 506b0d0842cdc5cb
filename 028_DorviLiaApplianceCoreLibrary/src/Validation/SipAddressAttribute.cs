/*
 * Validation attribute for properties and fields that accepts a value when its trimmed text ends
 * in a SIP-style user@host address, optionally followed by a port and parameters. Null and blank
 * values pass.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;


namespace DorviLia.Appliance.Core.Library.Validation
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SipAddressAttribute : ValidationAttribute
    {
        // Matches: user@host[:port][;params] at the end of the value
        private static readonly Regex SipRegex = new(
            @"([a-zA-Z0-9_.!%+~*\-]+)@([a-zA-Z0-9.-]+|\[[0-9a-fA-F:]+\])(:\d+)?(;[a-zA-Z0-9=;:+\-_.]*)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

        public SipAddressAttribute(string? errorMessage = null)
        {
            // Because ErrorMessage always receives a value here, FormatErrorMessage returns this
            // text instead of its name-based fallback unless ErrorMessage is cleared afterwards.
            ErrorMessage = errorMessage ?? "Invalid SIP address format. Expected: user@domain";
        }

        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value == null)
                return ValidationResult.Success;

            // Trimming first means surrounding spaces cannot cause a failure, and a value made
            // only of spaces passes as blank.
            var str = value.ToString()?.Trim();
            if (string.IsNullOrEmpty(str))
                return ValidationResult.Success;

            return SipRegex.IsMatch(str)
                ? ValidationResult.Success
                : new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
        }

        public override string FormatErrorMessage(string name)
            => ErrorMessage ?? $"{name} must be a valid SIP address (e.g. user@example.com).";
    }
}
