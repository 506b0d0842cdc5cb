/*
 * Holds the identity-provider settings used for OAuth and puts their address fields into a fixed
 * form at assignment. The client's RedirectUri setter drops one trailing slash and appends
 * "/auth-callback" when that text is absent, while the endpoint's ControlAPIAddress setter drops
 * the trailing slash and removes "/auth-callback". Because both setters normalize, the Equals
 * methods compare normalized strings.
 */
using System;
using System.Collections.Generic;
using DorviLia.ConferenceControl.Models.Config.OAuthConfig;

namespace DorviLia.ConferenceControl.Models.Config.IdentityProviderOAuthConfig
{
	public class IdentityProviderServerConfig :  IOAuthConfig<IdentityProviderServerConfig>, IEquatable<IdentityProviderServerConfig>
	{
		public string Instance { get; set; }
		public string IdentityServerUrl { get; set; }
		public string IdentityServerRealm { get; set; }
		public string IdentityServerPublicKey { get; set; }
		/// <summary>
		/// IdentityServerPublicKey is not compared, so a key change alone leaves two server configs
		/// equal.
		/// </summary>
		public bool Equals(IdentityProviderServerConfig identityProviderServerConfig)
		{
			if (Instance != identityProviderServerConfig.Instance ||
			    IdentityServerUrl != identityProviderServerConfig.IdentityServerUrl ||
			    IdentityServerRealm != identityProviderServerConfig.IdentityServerRealm )
			{
				return false;
			}

			return true;
		}
	}

	public class IdentityProviderClientConfig :  IOAuthConfig<IdentityProviderClientConfig>, IEquatable<IdentityProviderClientConfig>
	{
		private string _redirectUri;
		public string RedirectUri
		{
			get { return _redirectUri; }
			set
			{
				// Null becomes "", so the getter never returns null.
				if (string.IsNullOrEmpty(value))
				{
					_redirectUri = "";
				}
				else
				{
					// A value ending in "app/" becomes "app/auth-callback", and
					// "app/auth-callback/" becomes "app/auth-callback"; only one trailing slash is
					// removed.
					if (value.Substring(value.Length - 1, 1).Equals("/"))
					{
						value = value.Remove(value.Length - 1, 1);
					}

					// The check looks for "auth-callback" anywhere, so such a value is kept as it
					// is even when the text sits mid-path.
					if (!value.Contains("auth-callback"))
					{
						_redirectUri = value + "/auth-callback";
					}
					else
					{
						_redirectUri = value;
					}
				}
				
			}
		}
		public string  ClientId { get; set; }
		public IdentityProviderEndpoint IdentityProvierEndpoint { get; set; } = new IdentityProviderEndpoint();
		public bool Equals(IdentityProviderClientConfig identityProviderClientConfig)
		{
			if (RedirectUri !=  identityProviderClientConfig.RedirectUri ||
			    ClientId != identityProviderClientConfig.ClientId ||
				!IdentityProvierEndpoint.Equals(identityProviderClientConfig.IdentityProvierEndpoint) )
			{
				return false;
			}

			return true;
		}
	}

		public class IdentityProviderEndpoint: IOAuthEndpoints<IdentityProviderEndpoint>, IEquatable<IdentityProviderEndpoint>
		{
			private string _controlAPIAddress;
			public string ControlAPIAddress {
				get { return _controlAPIAddress; }
				set
				{
					if (string.IsNullOrEmpty(value))
					{
						_controlAPIAddress = "";
					}
					else
					{
						if (value.Substring(value.Length - 1, 1).Equals("/"))
						{
							value = value.Remove(value.Length - 1, 1);
						}

						// Only the "/auth-callback" form is removed, so "api/auth-callback"
						// becomes "api", while "auth-callback" without a leading slash stays.
						if (value.Contains("auth-callback"))
						{
							value = value.Replace("/auth-callback", "");
						}

						_controlAPIAddress = value;
					}

				}
			}
			public string  ClientID { get; set; }

			public bool Equals(IdentityProviderEndpoint identityProviderEndpoint)
			{
				if (ControlAPIAddress != identityProviderEndpoint.ControlAPIAddress ||
				    ClientID != identityProviderEndpoint.ClientID )
				{
					return false;
				}

				return true;
			}
	}
}
