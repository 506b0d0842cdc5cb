using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace DorviLia.EndpointLogistics.MiddleWare
{
	// Taken from MSFT Guide: https://docs.microsoft.com/en-us/aspnet/core/fundamentals/middleware/?view=aspnetcore-2.2#per-request-middleware-dependencies
	// Allows the Request.Body to be read more than once
	public class ReadableBodyStreamAttribute : AuthorizeAttribute, IAuthorizationFilter
	{

		/// <summary>
		/// Authorization filters run before model binding, so the body is buffered before anything
		/// reads it and can be rewound.
		/// </summary>
		public void OnAuthorization(AuthorizationFilterContext context)
		{
			context.HttpContext.Request.EnableBuffering();
		}

	}
}
