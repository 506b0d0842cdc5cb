/*
 * Gives derived models a data-annotation check on their own properties, either as a pass/fail flag
 * or as the list of failures, through a shared interface.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.V2
{
    public class ValidatorBase: IValidator
    {
        public bool ValidateUsingDataAnnotations()
        {
           return Validator.TryValidateObject(this, new ValidationContext(this), validationResults:null!, validateAllProperties:true);
        }


        public List<ValidationResult> ValidationResult()
        {
           var result = new List<ValidationResult>();
           // An empty list means every property passed, since the boolean result is dropped here.
           Validator.TryValidateObject(this, new ValidationContext(this), result, validateAllProperties:true);
           return result;
        }
    }

    public interface IValidator
    {
        bool ValidateUsingDataAnnotations();
        List<ValidationResult> ValidationResult();
    }
}
