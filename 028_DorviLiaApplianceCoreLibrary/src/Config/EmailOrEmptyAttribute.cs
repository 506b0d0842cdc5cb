/*
 * Validation attribute that accepts an empty field or a well-formed email address.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Config;


namespace DorviLia.Appliance.Core.Library.Config;

public class EmailOrEmptyAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        // Non-string values and blank strings count as valid, so only a non-blank string is
        // checked with the standard email rule.
        if (value is not string stringValue || string.IsNullOrWhiteSpace(stringValue))
            return ValidationResult.Success;
        if (new EmailAddressAttribute().IsValid(stringValue))
            return ValidationResult.Success;
        return new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
    }
}
