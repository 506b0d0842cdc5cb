/*
 * Runs every DataAnnotations rule on an object, checking all property attributes and not only
 * Required, and throws a ValidationException naming the object's type and joining every error
 * message when any rule fails.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.Validation
{
    public static class AnnotatedClassValidator
    {
        public static void ValidateObject(object o)
        {
            var ctx = new ValidationContext(o);
            var results = new List<ValidationResult>();
            if (!Validator.TryValidateObject(o, ctx, results, true))
            {
                throw new ValidationException($"Validation failed. {o.GetType().Name} {string.Join(", ", results.Select(r => r.ErrorMessage))}");
            }
        }
    }
}
