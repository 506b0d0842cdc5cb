/*
 * Checks required query-string parameters before the request reaches the controllers, for the
 * gateway delete endpoints only. InvokeAsync normalises the path and runs the matching validation.
 * It then passes the request on when no check throws. A failing check throws ArgumentException,
 * which ErrorHandler, registered earlier in the pipeline, turns into a 400 response.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace DorviLia.FC.ResourceManagerAPI.Middleware
{
    /// <summary>
    /// Validating incoming messages, verifying that query string in-parameters are valid
    /// </summary>
    public class RequestPayloadValidator
    {
        private readonly RequestDelegate _nextRequestDelegate;

        // Constructor
        public RequestPayloadValidator(RequestDelegate next)
        {
            _nextRequestDelegate = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Enables buffering so the request body can be read more than once further down the
            // pipeline.
            context.Request.EnableBuffering();

            var pathRaw = context.Request.Path.ToString().ToLower();
            // Comparisons below use the lower-cased path with trailing slashes trimmed, so
            // "/API/Gateway/Delete/" matches the delete branch; paths not listed fall straight
            // through to the next delegate.
            string path = pathRaw.ToString().ToLower().TrimEnd('/');
            if (path == "/_health")
            {
            }
            else if (path == "/api/gateway/get")
            {
                // NOT my district.
            }
            else if (path == "/api/gateway/delete" ||
                     path == "/api/gateway/delete_v2")
            {
                ApiGatewayDeleteValidation(context);
            }

            await _nextRequestDelegate(context);
        }

        private void ApiGatewayDeleteValidation(HttpContext context)
        {
            // Checked in this order, so only the first failing parameter is reported to the
            // client.
            Validate_hasValue_andIsEmail(context, "sip_uri_to");
            Validate_hasValue_string(context, "sip_uri_from");
            Validate_hasValue_string(context, "sip_call_id");
        }

        private void Validate_hasValue_string(HttpContext context, string parametername)
        {
            // A missing parameter yields an empty string here; repeated values come back joined
            // with commas.
            string retVal = context.Request.Query[parametername].ToString();
            if (string.IsNullOrWhiteSpace(retVal))
            {
                throw new ArgumentException("Query IN-parameter '" + parametername + "' was empty.");
            }
        }

        private void Validate_hasValue_andIsEmail(HttpContext context, string parametername)
        {
            string retVal = context.Request.Query[parametername].ToString();
            if (string.IsNullOrWhiteSpace(retVal))
            {
                throw new ArgumentException("Query IN-parameter '" + parametername + "' was empty.");
            }
            else if (retVal.Contains('@') == false)
            {
                // The offending value is echoed in the message that ErrorHandler returns to the
                // client.
                throw new ArgumentException($"Query IN-parameter '{parametername}' had the value '{retVal}', which is not an valid value; missing '@'-character.");
            }
        }
    }
}
