/*
 * Contract for validating through data annotations and then reading the list of validation
 * results.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Appliance.Core.Library.Validation;

public interface IValidator
{
    bool ValidateUsingDataAnnotations();
    List<ValidationResult> ValidationResult();
}
