using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.Config.Models
{
	/// <summary>
	/// The authentication setting (config 160, ConfigIds.General_Settings_Authentication_Type), stored as
	/// JSON: whether Keycloak is on and its realm, server and client ids, plus the basic authentication
	/// user. The secrets are stored encrypted: Encrypt before saving, Decrypt after reading.
	/// </summary>
	public class AuthTypeInformation
	{
		public bool KeycloakOn { get; set; }
		public string Realm { get; set; }
		public string PublicKey { get; set; }
		public string ServerAddress { get; set; }
		public string ConfigClientId { get; set; }
		public string AnalyzeClientId { get; set; }
		public string ControlClientId { get; set; }
		public string AnalyzeClientSecret { get; set; }
		public BasicAuthenticationInfo basicAuthenticationInfo { get; set; }
		public KeycloakBootstrapMigrationInfo KeycloakBootstrapMigration { get; set; }

		/// <summary>
		/// Encrypts the secrets; values already encrypted stay as they are.
		/// </summary>
		public void Encrypt()
		{
			AnalyzeClientSecret = AnalyzeClientSecret?.tryEncrypt();
			if (basicAuthenticationInfo != null)
				basicAuthenticationInfo.Password = basicAuthenticationInfo.Password?.tryEncrypt();
			if (KeycloakBootstrapMigration != null)
				KeycloakBootstrapMigration.BootstrapPassword = KeycloakBootstrapMigration.BootstrapPassword?.tryEncrypt();
		}

		/// <summary>
		/// Decrypts the secrets; plain values stay as they are.
		/// </summary>
		public void Decrypt()
		{
			AnalyzeClientSecret = AnalyzeClientSecret?.tryDecrypt();
			if (basicAuthenticationInfo != null)
				basicAuthenticationInfo.Password = basicAuthenticationInfo.Password?.tryDecrypt();
			if (KeycloakBootstrapMigration != null)
				KeycloakBootstrapMigration.BootstrapPassword = KeycloakBootstrapMigration.BootstrapPassword?.tryDecrypt();
		}

		/// <summary>
		/// Keeps the length and replaces every character of each secret with '*'.
		/// </summary>
		public void ObfuscatePass()
		{
			if (AnalyzeClientSecret != null)
				AnalyzeClientSecret = String.Empty.PadRight(AnalyzeClientSecret.Length, '*');
			if (basicAuthenticationInfo?.Password != null)
				basicAuthenticationInfo.Password = String.Empty.PadRight(basicAuthenticationInfo.Password.Length, '*');
			if (KeycloakBootstrapMigration?.BootstrapPassword != null)
				KeycloakBootstrapMigration.BootstrapPassword = String.Empty.PadRight(KeycloakBootstrapMigration.BootstrapPassword.Length, '*');
		}

		/// <summary>
		/// After a migration there is no basic authentication user: "admin" stands until it is changed.
		/// </summary>
		public void SetDefaultUsername()
		{
			basicAuthenticationInfo ??= new BasicAuthenticationInfo();
			basicAuthenticationInfo.Username = "admin";
		}

		/// <summary>
		/// After a migration there is no way back to the old password: a new random one stands until it
		/// is changed.
		/// </summary>
		public void SetDefaultPassword()
		{
			basicAuthenticationInfo ??= new BasicAuthenticationInfo();
			basicAuthenticationInfo.Password = Misc.CreatePassword(16);
		}
	}

	public class BasicAuthenticationInfo
	{
		public string Username { get; set; }
		public string Password { get; set; }
	}

	/// <summary>
	/// Set when Keycloak was bootstrapped during an upgrade: the bootstrap password is shown once to the
	/// admin, until ShowCredentials is turned off.
	/// </summary>
	public class KeycloakBootstrapMigrationInfo
	{
		public bool BootstrappedDuringUpgrade { get; set; }
		public bool ShowCredentials { get; set; }
		public string BootstrapPassword { get; set; }
		public DateTime CreatedUtc { get; set; }
	}
}
