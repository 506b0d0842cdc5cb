using Microsoft.AspNetCore.Authorization;

namespace DorviLia.ConfigV2.Utils;

/// <summary>
/// Configures the authorization policy for the ConfigV2 application.
/// This policy requires the user to be an authenticated user and have the 
/// 'ConfigAdmin' role.
/// </summary>
public static class ConfigAccessPolicy {
	public static void Configure(AuthorizationPolicyBuilder policy) {
		// Both requirements must hold, so a ConfigAdmin role claim counts only on an authenticated
		// user.
		policy
			.RequireAuthenticatedUser()
			.RequireRole("ConfigAdmin");
	}
}
