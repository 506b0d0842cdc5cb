/*
 * Blocks any request that IsLocal does not judge local with a 401 before the action runs.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using DorviLia.ConferenceControl.Extensions;

namespace DorviLia.ConferenceControl.Filters
{
    public class LocalhostOnlyAuthorizationFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (!context.HttpContext.IsLocal())
            {
                context.Result = new UnauthorizedResult();
            }
        }
    }
}
