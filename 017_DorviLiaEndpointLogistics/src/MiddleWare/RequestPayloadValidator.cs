/*
 * Middleware that checks required headers and query parameters for two endpoint paths before a
 * request goes further down the pipeline. InvokeAsync normalises the path and picks a validator by
 * exact match. Each validator returns null on success, or a message naming the first problem
 * found. That message is logged and written back with status 422, and the pipeline stops there.
 * Other paths pass straight through, and exceptions end in a warning with a 422 or 404 response.
 */
using Microsoft.Extensions.Logging;
using DorviLia.EndpointLogistics.MiddleWare;
using System;
using System.Threading.Tasks;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.AspNetCore.Http;

namespace DorviLia.EndpointLogistics.MiddleWare
{
	public class RequestPayloadValidator
	{
		// NOTE: the request delegate is a "context" object into a request
		// The next here is basically your queued "next invocation" running when you call _next
		private readonly RequestDelegate _next;
		private readonly ILogger<RequestPayloadValidator> _logger;

		public RequestPayloadValidator(ILogger<RequestPayloadValidator> logger, RequestDelegate next)
		{
			_logger = logger;
			_next = next;
		}

		public async Task InvokeAsync(HttpContext context)
		{
			// NOTE: Request.Body can ONLY be read once
			// enableBuffering allows rewinding and a second read of the body. NOTE: keeps in memory.
			string? webmethodCalled = null;

            try
            {
				context.Request.EnableBuffering();
				// Lower-casing and trimming trailing slashes make the match tolerant:
				// "/API/EndpointInterface/Call/GetState/" becomes
				// "/api/endpointinterface/call/getstate" and hits the first case.
				webmethodCalled = context.Request.Path.ToString().ToLower().TrimEnd('/');

				string? result;

				switch (webmethodCalled)
				{
					case "/api/endpointinterface/call/getstate":
						result = ValidateInput_Call_GetState(context, webmethodCalled);
						if (result != null)
						{
							// Returning here without calling _next stops the pipeline, so the
							// controller never runs for invalid input.
							await LogAndHandleInputFailure(context, webmethodCalled, result);
							return;
						}

						break;
					case "/api/endpointinterface/call/doaction":
						result = ValidateInput_Call_DoAction(context, webmethodCalled);
						if (result != null)
						{
							await LogAndHandleInputFailure(context, webmethodCalled, result);
							return;
						}
						break;
					default:
						break;
				}

				// Because this await is inside the try, exceptions from later middleware or the
				// controller are also caught below.
				await _next(context);
            }
			catch (Exception ex)
			{
				// A null path means the failure came before the path was read, so 404 is sent;
				// otherwise the exception message goes back with 422.
				if (webmethodCalled != null)
				{
					_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to validate a call towards '{webmethodCalled}'.");

					context.Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
					await context.Response.WriteAsync(ex.Message);
				} else
                {
					_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to validate a call towards unknown path (was unable to take out the request path).");

					context.Response.StatusCode = StatusCodes.Status404NotFound;
					await context.Response.WriteAsync("Unknown page!");
				}

				return;
			}
		}

		private async Task LogAndHandleInputFailure(HttpContext context, string webmethodCalled, string result)
		{
			_logger.JalviviaWarning($"{webmethodCalled} failed in input validation; {result}");
			context.Response.StatusCode = StatusCodes.Status422UnprocessableEntity; // 422 is "unprocessible entity", a better fit.
			await context.Response.WriteAsync(result);
		}

		private string? ValidateInput_Call_GetState(HttpContext context, string webmethodPath)
		{
			var versionInput = ValidateInput_getVersionnumberFromHeader(context, webmethodPath);
			if (versionInput != null) return versionInput;

			// A missing parameter and an empty one both give an empty string here, so they share
			// one message.
			string sipUriQuery = context.Request.Query["sipuri"].ToString();
			if (string.IsNullOrEmpty(sipUriQuery)) return $"Query parameter 'sipUri' was empty. Required when calling '{webmethodPath}'.";

			return null;
		}

		private string? ValidateInput_Call_DoAction(HttpContext context, string webmethodPath)
		{
			var versionInput = ValidateInput_getVersionnumberFromHeader(context, webmethodPath);
			if (versionInput != null) return versionInput;

			// Unlike GetState, a missing value and an empty value get separate messages;
			// "?dialedSipUri=&actiontype=x" fails on the empty check.
			if (!context.Request.Query.ContainsKey("dialedSipUri")) return $"Query parameter 'dialedSipUri' was missing. Required when calling '{webmethodPath}'.";
			if (string.IsNullOrEmpty(context.Request.Query["dialedSipUri"])) return $"Query parameter 'dialedSipUri' was empty. Required when calling '{webmethodPath}'.";

			// Only presence is checked, so "actiontype=" with no value passes.
			if (!context.Request.Query.ContainsKey("actiontype")) return $"Required query parameter 'actiontype' was missing.";

			return null;
		}

		/// <summary>
		/// Both validators run this first, so a request lacking the header and the query parameters
		/// reports only the header.
		/// </summary>
		private string? ValidateInput_getVersionnumberFromHeader(HttpContext context, string webmethodPath)
		{
			string headerValueVersion = HttpContextHelper.GetHeaderRaw_version(context, _logger);
			if (headerValueVersion == null) return $"Header parameter '{HttpContextHelper.HEADER_VERSION}' was missing. Required when calling '{webmethodPath}'.";
			
			// Only the format matters, because the parsed number is discarded: "2" passes, "v2"
			// fails, and a value too large for int, such as "99999999999", also fails.
			if(!int.TryParse(headerValueVersion, out int versionNr)) return $"Header parameter '{HttpContextHelper.HEADER_VERSION}' was '{headerValueVersion}', which is not an valid integer. Required when calling '{webmethodPath}'.";

			return null;
		}
	}
}
