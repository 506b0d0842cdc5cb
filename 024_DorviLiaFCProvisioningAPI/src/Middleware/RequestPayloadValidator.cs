/*
 * ASP.NET Core middleware that checks request bodies on selected provisioning routes before the
 * rest of the pipeline sees them. InvokeAsync normalizes the path and lets connect-config,
 * certificate and non-1.0 gateway routes through untouched. It then sends known routes to a body
 * validator, and gateway routes to VerifyAuthorized first. Each validator reads the buffered body
 * as UTF-8 JSON with Newtonsoft, throws ArgumentException on the first failed check, and rewinds
 * the stream. Tenant checks rely on context.Items["TenantId"] having been set by an earlier
 * component.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.FC.ProvisioningAPI.Models;

namespace DorviLia.FC.ProvisioningAPI.Middleware
{
    public class RequestPayloadValidator
    {
        private readonly RequestDelegate _next;

        public RequestPayloadValidator(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context, ILogger<RequestPayloadValidator> logger)
        {
            // Buffering makes the body seekable, so each validator can read it and reset Position
            // to 0 and the controller still finds the full payload.
            context.Request.EnableBuffering();
            // Trailing slashes are trimmed, so '/api/heartbeat/' matches the same case as
            // '/api/heartbeat'.
            var route = context.Request.Path.ToString().TrimEnd('/');

            // Gateway routes with any requested API version other than 1.0 skip every check here,
            // including VerifyAuthorized.
            if (route.StartsWith("/api/provisioning/gateways") && context.GetRequestedApiVersion().ToString() != "1.0")
            {
                await _next(context);
                return;
            }

            if (route.StartsWith("/api/connectconfig/") || route.StartsWith("/api/devicecerts") || route.StartsWith("/api/lobbycerts"))
            {
                await _next(context);
                return;
            }

            // Matching is exact and case-sensitive on the trimmed path, so a path with different
            // casing falls to the default branch and is passed on unchecked.
            switch (route)
            {
                case "/api/provisioning/auth/gettoken":
                    await ValidateGetAuthTokenRequestPayload(context);
                    break;

                case "/api/provisioning/gateways/new":
                    // Authorization is checked before the body is read, so a call without a tenant
                    // id throws without the payload being parsed.
                    VerifyAuthorized(context, route, logger);
                    await ValidateNewGatewayRequestPayload(context);
                    break;

                case "/api/provisioning/gateways/update":
                    VerifyAuthorized(context, route, logger);
                    await ValidateUpdateGatewayRequestPayload(context);
                    break;

                case "/api/provisioning/gateways/delete":
                case "/api/provisioning/gateways/status":
                    VerifyAuthorized(context, route, logger);
                    await ValidateDeleteOrStatusGatewayRequestPayload(context);
                    break;

                // These routes need no body check and go straight on to _next.
                case "/api/lobby/recentlyStartedCalls":
                case "/api/versioning/getrecommended":
                case "/_health":
                case "/api/heartbeat":
                case "/api/lobby/active":
                case "/api/cdr/completed":
                    break;

                // Unknown routes are only logged, not rejected.
                default:
                    logger.JalviviaInformation("Unexpected route was called; '" + route + "'");
                    break;
            }

            // Reached only when no check threw; an exception leaves _next uncalled and propagates
            // to whatever wraps this middleware.
            await _next(context);
        }

        private async Task ValidateGetAuthTokenRequestPayload(HttpContext context)
        {
            // leaveOpen keeps the request body open after the reader is disposed, so the rewind
            // below and later model binding can still use it.
            using (var reader = new StreamReader(
                                context.Request.Body,
                                encoding: Encoding.UTF8,
                                detectEncodingFromByteOrderMarks: true,
                                bufferSize: 1024,
                                leaveOpen: true))
            {
                string body = await reader.ReadToEndAsync();

                // An empty or 'null' body yields a null model, which the null-conditional checks
                // turn into the tenant id error.
                var authModel = (JsonConvert.DeserializeObject<AuthPayloadRequest>(body));

                if (string.IsNullOrEmpty(authModel?.TenantId))
                {
                    throw new ArgumentException("Tenant Id can not be null or empty!");
                }

                if (string.IsNullOrEmpty(authModel?.ClientSecret))
                {
                    throw new ArgumentException("ClientSecret can not be null or empty!");
                }

                // The rewind happens only after every check passes, so the controller can bind the
                // same body again.
                context.Request.Body.Position = 0;
            }
        }

        private async Task ValidateNewGatewayRequestPayload(HttpContext context)
        {
            using (var reader = new StreamReader(
                                context.Request.Body,
                                encoding: Encoding.UTF8,
                                detectEncodingFromByteOrderMarks: true,
                                bufferSize: 1024,
                                leaveOpen: true))
            {
                string body = await reader.ReadToEndAsync();

                //Gateway model on Request Body
                var gatewayRequestModel = (JsonConvert.DeserializeObject<GatewayPayloadRequest_v1>(body));

                //Check MeetingTypeIdentifier
                if (string.IsNullOrEmpty(gatewayRequestModel.MeetingTypeIdentifier))
                {
                    throw new ArgumentException("MeetingTypeIdentifier can not be empty!");
                }

                if (string.IsNullOrEmpty(gatewayRequestModel.MeetingURL))
                {
                    throw new ArgumentException("MeetingURL can not be empty!");
                }

                if (gatewayRequestModel.MeetingURL.Length > 2048)
                {
                    throw new ArgumentException("MeetingURL too long");
                }

                //Check PlannedStartAt_utc/PlannedEndAt_utc
                if (!gatewayRequestModel.PlannedStartAt_utc.HasValue)
                {
                    throw new ArgumentException("PlannedStartAt_utc is not valid DateTime string!");
                }

                if (!gatewayRequestModel.PlannedEndAt_utc.HasValue)
                {
                    throw new ArgumentException("PlannedEndAt_utc is not valid DateTime string!");
                }

                if (gatewayRequestModel.PlannedEndAt_utc < gatewayRequestModel.PlannedStartAt_utc)
                {
                    throw new ArgumentException("PlannedEndAt_utc must be greater than PlannedStartAt_utc!");
                }

                if (string.IsNullOrEmpty(gatewayRequestModel.TenantId))
                {
                    throw new ArgumentException("TenantId can not be empty!");
                }

                // The body's tenant must equal the tenant stored in context.Items under an exact,
                // case-sensitive comparison, so a body naming another tenant is rejected.
                if (gatewayRequestModel.TenantId != context.Items["TenantId"]?.ToString())
                {
                    throw new ArgumentException("Invalid tenantId");
                }

                context.Request.Body.Position = 0;
            }
        }

        private async Task ValidateDeleteOrStatusGatewayRequestPayload(HttpContext context)
        {
            using (var reader = new StreamReader(
                                context.Request.Body,
                                encoding: Encoding.UTF8,
                                detectEncodingFromByteOrderMarks: true,
                                bufferSize: 1024,
                                leaveOpen: true))
            {
                string body = await reader.ReadToEndAsync();

                //Gateway model on Request Body
                var gatewayRequestModel = (JsonConvert.DeserializeObject<GatewayPayloadRequest_v1>(body));
                // Delete and status share one check: they need a gateway id and the caller's own
                // tenant id, with no times or URL.
                if (string.IsNullOrEmpty(gatewayRequestModel.Id))
                {
                    throw new ArgumentException("Gateway Id can not be empty!");
                }

                if (string.IsNullOrEmpty(gatewayRequestModel.TenantId))
                {
                    throw new ArgumentException("TenantId can not be empty!");
                }

                if (gatewayRequestModel.TenantId != context.Items["TenantId"]?.ToString())
                {
                    throw new ArgumentException("Invalid tenantId");
                }

                context.Request.Body.Position = 0;
            }
        }

        private async Task ValidateUpdateGatewayRequestPayload(HttpContext context)
        {
            using (var reader = new StreamReader(
                                context.Request.Body,
                                encoding: Encoding.UTF8,
                                detectEncodingFromByteOrderMarks: true,
                                bufferSize: 1024,
                                leaveOpen: true))
            {
                string body = await reader.ReadToEndAsync();

                //Gateway model on Request Body
                var gatewayRequestModel = (JsonConvert.DeserializeObject<GatewayPayloadRequest_v1>(body));

                if (string.IsNullOrEmpty(gatewayRequestModel.Id))
                {
                    throw new ArgumentException("Gateway Id can not be empty!");
                }


                // Unlike creation, equal times are rejected here. If either time is missing the
                // lifted comparison is false, so times may be left out on update.
                if (gatewayRequestModel.PlannedEndAt_utc <= gatewayRequestModel.PlannedStartAt_utc)
                {
                    throw new ArgumentException("PlannedEndAt_utc must be greater than PlannedStartAt_utc!");
                }

                if (string.IsNullOrEmpty(gatewayRequestModel.TenantId))
                {
                    throw new ArgumentException("TenantId can not be empty!");
                }

                if (gatewayRequestModel.TenantId != context.Items["TenantId"]?.ToString())
                {
                    throw new ArgumentException("Invalid tenantId");
                }

                // MeetingURL is optional on update: null counts as length 0 and passes, and only a
                // present URL over 2048 characters fails.
                if ((gatewayRequestModel.MeetingURL?.Length ?? 0) > 2048)
                {
                    throw new ArgumentException("MeetingURL too long");
                }

                context.Request.Body.Position = 0;
            }
        }

        /// <summary>
        /// Rejects gateway calls whose context has no tenant id, including a whitespace-only one,
        /// and logs the route as a warning before throwing UnauthorizedAccessException.
        /// </summary>
        private void VerifyAuthorized(HttpContext context, string route, ILogger logger)
        {
            var tenantId = context.Items["TenantId"]?.ToString();
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                logger.JalviviaWarning($"UNAUTHORIZED call to '{route}'.");
                throw new UnauthorizedAccessException();
            }
        }
    }
}
