/*
 * Contract for issuing a token for an id and validating one against a request.
 */
using Microsoft.AspNetCore.Http;

namespace DorviLia.FC.ProvisioningAPI.Authentication
{
    public interface ITokenHandler
    {
        string GenerateToken(string clientId);
        Task ValidateToken(HttpContext context, string token);
    }
}
