using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace DorviLia.ConferenceControl.Models
{
    /// <summary>
    /// The body of a 400 answer: a message and the errors of each invalid field.
    /// </summary>
    public class ValidationResultModel
    {
        public string Message { get; }
        public Dictionary<string, List<string>> Errors { get; } = new Dictionary<string, List<string>>();

        public ValidationResultModel(string message)
        {
            Message = message;
        }

        public ValidationResultModel(ModelStateDictionary modelState)
        {
            Message = "Validation Failed";
            Errors = modelState.Where(m => m.Value.Errors.Count > 0)
                .ToDictionary(m => m.Key, m => m.Value.Errors.Select(e => e.ErrorMessage).ToList());
        }
    }
}
