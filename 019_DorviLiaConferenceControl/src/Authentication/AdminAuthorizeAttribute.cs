/*
 * MVC authorization filter that lets a request through only when three checks pass. An AuthTicket
 * must be stored in HttpContext.Items["Ticket"], its AuthTicketControlKey must equal the one on a
 * freshly built AuthTicket, and its roles must include ControlAdmin or NoAuth. If any check fails,
 * a 401 JSON result is set, which stops the action from running. If all pass, Result stays unset
 * and the pipeline continues.
 */
using DorviLia.ConferenceControl.Models.User;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using DorviLia.ConferenceControl.Authorization;

namespace DorviLia.ConferenceControl.Authentication
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AdminAuthorizeAttribute : Attribute, IAuthorizationFilter
    {
        private void SetUnauthorized(AuthorizationFilterContext context)
        {
            context.Result = new JsonResult(new
            {
                Error = "Unauthorized"
            })
            {
                StatusCode = 401
            };
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            var authTicket = new AuthTicket();
            var authHeaderTicket = (AuthTicket)context.HttpContext.Items["Ticket"];
            var userClaims = context.HttpContext.User;

            if (authHeaderTicket == null)
            {
                SetUnauthorized(context);
                return;
            }

            // Compares against the key that a newly constructed AuthTicket carries, so only
            // tickets whose key equals that value pass this check.
            if (!authTicket.AuthTicketControlKey.Equals(authHeaderTicket.AuthTicketControlKey))
            {
                SetUnauthorized(context);
                return;
            }

            if (!authHeaderTicket.UserRoles.Contains(Roles.ControlAdmin.ToString()))
            {
                if (!authHeaderTicket.UserRoles.Contains(Roles.NoAuth.ToString()))
                {
                    SetUnauthorized(context);
                    return;
                }
            }
        }
    }
}
