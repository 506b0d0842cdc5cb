/*
 * Stops the action when model binding or validation failed, returning 400 with a
 * ValidationResultModel built from the model state.
 */
using DorviLia.ConferenceControl.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace DorviLia.ConferenceControl.Filters
{
    public class ValidateModelAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (!context.ModelState.IsValid)
            {
                context.Result = new BadRequestObjectResult(new ValidationResultModel(context.ModelState));
            }
        }
    }
}
