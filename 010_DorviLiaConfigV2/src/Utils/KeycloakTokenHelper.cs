/*
 * Runs as an OpenID Connect token-validated hook that adds client roles to the signed-in identity.
 * The roles come from a resource_access claim already on the identity when present. Otherwise they
 * come from the token endpoint's access token, after its signature, issuer, audience, lifetime,
 * authorized party and subject are checked. A failed check rejects the sign-in through
 * context.Fail, while a missing or oddly shaped role structure just leaves the identity unchanged.
 */
using System.Text.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace DorviLia.ConfigV2.Utils;

/// <summary>
/// Promotes the Keycloak client roles from the resource_access claim into
/// ASP.NET Core role claims, falling back to the verified access token.
/// </summary>
public static class KeycloakTokenHelper {
	public static async Task AddRolesClaim(TokenValidatedContext context) {
		// A principal whose identity is not a ClaimsIdentity is handled the same as a missing one,
		// and the sign-in fails.
		var identity = context.Principal?.Identity as ClaimsIdentity;

		if (identity == null) {
			context.Fail("An authenticated identity is required.");
			return;
		}

		var resourceAccessClaim = identity.FindFirst("resource_access");
		JsonElement resourceAccess;
		if (resourceAccessClaim == null) {
			var accessToken = context.TokenEndpointResponse?.AccessToken;
			if (string.IsNullOrEmpty(accessToken)) {
				context.Fail("An access token is required when the ID token has no resource_access claim.");
				return;
			}
			// The signing keys and issuer come from the handler's own OpenID configuration,
			// fetched with the request's abort token.
			OpenIdConnectConfiguration configuration = await context.Options.ConfigurationManager.GetConfigurationAsync(context.HttpContext.RequestAborted);
			var validationParameters = new TokenValidationParameters {
				RequireSignedTokens = true,
				ValidateIssuerSigningKey = true,
				IssuerSigningKeys = configuration.SigningKeys,
				ValidateIssuer = true,
				ValidIssuer = configuration.Issuer,
				ValidateAudience = true,
				ValidAudience = "account",
				ValidateLifetime = true,
				RequireExpirationTime = true,
				ConfigurationManager = context.Options.ConfigurationManager as BaseConfigurationManager
			};
			var validationResult = await new JsonWebTokenHandler().ValidateTokenAsync(
				accessToken,
				validationParameters);
			if (!validationResult.IsValid) {
				context.Fail(
					validationResult.Exception ??
					new SecurityTokenValidationException("Access token validation failed."));
				return;
			}
			var validatedToken = validationResult.SecurityToken as JsonWebToken;
			if (validatedToken == null) {
				context.Fail("The validated access token must be a JWT.");
				return;
			}
			// The azp claim must equal the configured client id exactly, so a token issued to
			// another client is rejected even when its signature is valid.
			if (!validatedToken.TryGetPayloadValue<string>("azp", out var authorizedParty) ||
				!string.Equals(authorizedParty, context.Options.ClientId, StringComparison.Ordinal)) {
				context.Fail("The access token authorized party does not match the ConfigV2 client.");
				return;
			}
			// The user's subject is read from the mapped NameIdentifier claim first and the raw
			// sub claim second, and the comparison is ordinal and case-sensitive.
			var tokenSubject = identity.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? identity.FindFirst("sub")?.Value;
			if (string.IsNullOrEmpty(tokenSubject) || !string.Equals(validatedToken.Subject, tokenSubject, StringComparison.Ordinal)) {
				context.Fail("The access token subject does not match the authenticated user.");
				return;
			}
			// A verified token without resource_access ends the hook with no roles added, but does
			// not fail the sign-in.
			if (!validatedToken.TryGetPayloadValue<JsonElement>("resource_access", out resourceAccess)) {
				return;
			}
		} else {
			try {
				// Unparsable JSON fails the sign-in, whereas valid JSON of the wrong shape is
				// silently ignored by the checks below.
				resourceAccess = JsonSerializer.Deserialize<JsonElement>(resourceAccessClaim.Value);
			} catch (JsonException) {
				context.Fail("The ID token resource_access claim is not valid JSON.");
				return;
			}
		}

		// The expected shape is an object keyed by client id whose value holds a roles array, e.g.
		// {"<ClientId>":{"roles":["ConfigAdmin"]}}; if any level is missing, the hook returns
		// without adding roles.
		if (resourceAccess.ValueKind != JsonValueKind.Object ||
			!resourceAccess.TryGetProperty(
				context.Options.ClientId,
				out JsonElement clientResourceAccess)) {
			return;
		}

		if (clientResourceAccess.ValueKind != JsonValueKind.Object ||
			!clientResourceAccess.TryGetProperty("roles", out JsonElement roles)) {
			return;
		}

		if (roles.ValueKind != JsonValueKind.Array) {
			return;
		}

		foreach (JsonElement role in roles.EnumerateArray()) {
			// Non-string entries and blank strings are skipped instead of failing the whole array.
			if (role.ValueKind != JsonValueKind.String) {
				continue;
			}

			string? roleValue = role.GetString();
			if (string.IsNullOrWhiteSpace(roleValue)) {
				continue;
			}

			// This check stops a role from being added twice when it is already on the identity or
			// appears twice in the array.
			if (!identity.HasClaim(identity.RoleClaimType, roleValue)) {
				identity.AddClaim(new Claim(identity.RoleClaimType, roleValue));
			}
		}
	}
}
