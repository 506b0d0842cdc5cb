/*
 * Base class that lets derived objects check their own DataAnnotations across all properties.
 * ValidateUsingDataAnnotations reports only pass or fail, while ValidationResult returns the
 * failures, which is an empty list when the object is valid.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Appliance.Core.Library.Validation
{
    public class ValidatorBase : IValidator
    {
        public bool ValidateUsingDataAnnotations() => Validator.TryValidateObject(this, new ValidationContext(this), null, true);

        public List<ValidationResult> ValidationResult()
        {
            var results = new List<ValidationResult>();
            Validator.TryValidateObject(this, new ValidationContext(this), results, true);
            return results;
        }
    }
}
