/*
 * An authorization requirement whose handler marks it satisfied for every context it is given, so
 * the requirement itself never causes a denial.
 */
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;

namespace DorviLia.JOIN.Webserver.Auth
{
    public class EmptyRequirement : IAuthorizationRequirement
    {
        public EmptyRequirement() { }
    }

    public class EmptyRequirementHandler : AuthorizationHandler<EmptyRequirement>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, EmptyRequirement requirement)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }
    }
}
