/*
 * Validation attribute that makes DataAnnotations descend into a member's value. A single object,
 * or each element of an IList, is validated against all of its own property rules, and every
 * nested error is folded into one result for the member. Null passes.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.Validation
{
    public class ValidateObjectAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (value == null)
                return ValidationResult.Success;

            var aggregateResults = new List<ValidationResult>();
            var itemsToValidate = new List<object>();

            // Arrays implement IList, so their elements are checked one by one. A collection that
            // is not an IList is validated as a single object.
            if (value is IList list)
            {
                foreach (var item in list)
                {
                    itemsToValidate.Add(item);
                }
            }
            else
            {
                itemsToValidate.Add(value);
            }

            foreach (var item in itemsToValidate)
            {
                // Each item gets a fresh context with no service provider, so nested rules that
                // need services find none.
                var context = new ValidationContext(item, serviceProvider: null, items: null);
                var results = new List<ValidationResult>();
                // The boolean result is ignored; failure is judged only by whether any results
                // were collected.
                Validator.TryValidateObject(item, context, results, validateAllProperties: true);

                aggregateResults.AddRange(results);
            }

            if (aggregateResults.Count > 0)
            {
                return new ValidationResult($"Validation for {validationContext.DisplayName} failed: {string.Join(", ", aggregateResults.Select(x => x.ErrorMessage))}");
            }

            return ValidationResult.Success;
        }
    }
}
