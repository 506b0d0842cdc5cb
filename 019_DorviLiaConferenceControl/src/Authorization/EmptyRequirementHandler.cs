/*
 * Authorization handler that marks every EmptyRequirement as satisfied for any user, so a policy
 * holding only that requirement admits every request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;

namespace DorviLia.ConferenceControl.Authorization
{
    public class EmptyRequirementHandler : AuthorizationHandler<EmptyRequirement>
    {
        protected override Task HandleRequirementAsync(
            AuthorizationHandlerContext context,
            EmptyRequirement requirement)
        {
            // Always succeed without checking any conditions
            context.Succeed(requirement);
            return Task.CompletedTask;
        }
    }
}
