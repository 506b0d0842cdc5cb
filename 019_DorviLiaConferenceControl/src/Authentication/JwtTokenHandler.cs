/*
 * Validates an RSA-signed JWT against the public key from SecretKeyProvider. It checks the
 * signature and the lifetime with zero clock skew, but neither issuer nor audience. On success it
 * returns the validated token together with the key string. CustomAuthHandler and
 * CustomAuthMiddleware both call it. On any failure it returns two nulls and, when auditing is
 * enabled, records an authentication failure for the request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using DorviLia.Appliance.Core.Library;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Appliance.Core.Library.Audit;

namespace DorviLia.ConferenceControl.Authentication;

public class JwtTokenHandler
{
    private readonly IAuditLogger _auditLogger;
    private readonly SecretKeyProvider _secretKeyProvider;
    public JwtTokenHandler(SecretKeyProvider secretKeyProvider,
        IAuditLogger auditLogger)
    {
        _secretKeyProvider = secretKeyProvider;
        _auditLogger = auditLogger;
    }

    public (SecurityToken, string) HandleToken(string? token,
        HttpContext httpContext,
        ILogger logger)
    {
        try
        {
            IdentityModelEventSource.ShowPII = true;

            JwtSecurityTokenHandler? tokenHandler = new();

            var secretKey = _secretKeyProvider.GetSecretKey();

            // The configured key must be Base64 of a DER SubjectPublicKeyInfo, which
            // ImportSubjectPublicKeyInfo reads; invalid Base64 throws FormatException and ends in
            // the catch.
            var publicKeyBytes = Convert.FromBase64String(secretKey);

            var rsa = new RSACryptoServiceProvider(2048 );

            rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);

            tokenHandler
                .ValidateToken(token, new TokenValidationParameters

                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new RsaSecurityKey(rsa),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    // set clockskew to zero so tokens expire exactly at token expiration time (instead of 5 minutes later)
                    ClockSkew = TimeSpan.Zero
                }, out var validatedToken);

            // The second element is the configured key string, not part of the token; both callers
            // here ignore it.
            return (validatedToken, secretKey.ToString());
        }
        catch (Exception e)
        {


            string errorMessage;
            // This is an exact type comparison, so a null token's ArgumentNullException gets the
            // short message. Subclasses such as ArgumentOutOfRangeException fall through to the
            // detailed message that includes the exception text.
            if (e.GetType() == typeof(ArgumentException) || e.GetType() == typeof(ArgumentNullException))
            {
                errorMessage = "Request with invalid token!";
            }
            else
            {
                errorMessage = $"Could not validate token, {e}";
            }

            if (_auditLogger.ShouldAudit())
            {
                var caller = typeof(JwtTokenHandler).FullName + ".HandleToken";
                _auditLogger.AuditFailure(new AuditDetails(caller,
                    httpContext, null, "Authentication")
                {
                    Error = errorMessage
                });
            }
            return (null, null);
        }
    }
}
