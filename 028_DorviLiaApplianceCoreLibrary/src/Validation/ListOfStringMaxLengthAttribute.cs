/*
 * Validation attribute that limits both how many strings a List<string> member may hold and how
 * long each string may be, reporting only the first limit that is broken.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Appliance.Core.Library.Validation
{
    public class ListOfStringMaxLengthAttribute : ValidationAttribute
    {
        private readonly int _maximumListLength;
        private readonly int _maximumValueLength;

        public ListOfStringMaxLengthAttribute(int maximumListLength, int maximumValueLength)
        {
            _maximumListLength = maximumListLength;
            _maximumValueLength = maximumValueLength;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Null, and anything that is not a List<string> (an array of strings, for instance),
            // passes without any check.
            if (value is not List<string> typedValue)
            {
                return ValidationResult.Success;
            }

            // With a maximum of 3, a list of 4 items fails here before any item length is looked
            // at.
            if (typedValue.Count > _maximumListLength)
            {
                return new ValidationResult($"Validation for {validationContext.DisplayName} failed: Length greater than {_maximumListLength}");
            }

            foreach (var item in typedValue)
            {
                // Stops at the first string longer than the limit, so one message is produced even
                // when several items are too long.
                if (item.Length > _maximumValueLength)
                {
                    return new ValidationResult($"Validation for {validationContext.DisplayName} failed: Value length greater than {_maximumValueLength}");
                }
            }

            return ValidationResult.Success;
        }
    }
}
