/*
 * Exchanges a tenant's client secret for a token. The raw JSON body is parsed into an
 * AuthPayloadRequest, and the secret is checked against the tenant id. Only when the check passes
 * is a token generated and, if auditing is on, a success entry written.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.Core.Library.Log;
using DorviLia.FC.ProvisioningAPI.Authentication;
using DorviLia.FC.ProvisioningAPI.Helpers;
using DorviLia.FC.ProvisioningAPI.Models;
using ApplicationException = DorviLia.FC.ProvisioningAPI.Helpers.ApplicationException;

namespace DorviLia.FC.ProvisioningAPI.Controllers;

/// <summary>
/// The same route and handler serve all five declared API versions.
/// </summary>
[Produces("application/json")]
[Route("api/provisioning")]
[ApiController]
[ApiVersion("1.0")]
[ApiVersion("2.0")]
[ApiVersion("2.1")]
[ApiVersion("3.0")]
[ApiVersion("4.0")]
public class AuthController : ControllerBase
{
    private IClientSecretValidator clientSecretValidator;
    private ITokenHandler tokenHandler;
    private IPapiAuditHelper auditLogger;

    public AuthController(IClientSecretValidator clientSecretValidator, ITokenHandler tokenHandler, IPapiAuditHelper auditLogger)
    {
        this.clientSecretValidator = clientSecretValidator;
        this.tokenHandler = tokenHandler;
        this.auditLogger = auditLogger;
    }

    [HttpPost("auth/gettoken")]
    public async Task<string> GetToken([FromBody] string data)
    {
        AuthPayloadRequest desData;

        try
        {
            // The body is bound as a plain string and parsed by hand, so a malformed payload
            // becomes an ApplicationException carrying diagnostic data instead of a raw JSON
            // error.
            desData = JsonConvert.DeserializeObject<AuthPayloadRequest>(data)!;
        }
        catch (Exception ex)
        {
            ApplicationException exception = new("Could not create a token, payload is invalid.");

            // Only the first 200 characters of the payload are attached, which keeps the exception
            // data bounded for large bodies.
            exception.AddData_withUniqueKey("Payload (first 200)", data.GetFirstX(200, "[..]"));
            exception.AddData_withUniqueKey("Exception from JSON parsing", ex.Message);

            throw exception;
        }

        // This is set before the secret is validated, so later readers of HttpContext.Items in the
        // same request, such as the metrics middleware, see the tenant id even when validation
        // fails.
        HttpContext.Items["TenantId"] = desData.TenantId;

        bool validClientSecret = await clientSecretValidator.ClientSecretIsValid(desData.ClientSecret, desData.TenantId);

        if (!validClientSecret)
        {
            UnauthorizedAccessException exep = new("Auth credentials are not valid.");
            // The secret is attached in the form TextHelper.SecretForLogging produces, not as
            // received.
            exep.AddData_withUniqueKey("ClientSecret", TextHelper.SecretForLogging(desData.ClientSecret));
            throw exep;
        }

        string token = tokenHandler.GenerateToken(desData.TenantId);

        // Auditing is reached only after a token was generated, because a rejected secret throws
        // above.
        if (auditLogger.ShouldAudit)
        {
            string action = typeof(AuthController).FullName + ".GetToken";
            auditLogger.AuditSuccess(HttpContext, action, null, "TenantId: " + desData.TenantId);
        }

        return token;
    }
}
