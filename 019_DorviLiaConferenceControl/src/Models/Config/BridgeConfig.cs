using System;
using DorviLia.Config.Library.DbModels;

namespace DorviLia.ConferenceControl.Models.Config
{
		/// <summary>
		/// One bridge to poll. BridgeType is named from the connection type as config id 2023 names
		/// it (5 = "ciscocms", 4 = "pexip"). Password is decrypted from PasswordCipherBase64 by
		/// Helpers.DecryptConfigPasswords.
		/// </summary>
		public class BridgeConfig : IEquatable<BridgeConfig>
		{
				public string Id { get; set; }
				public string Name { get; set; }
				public string Hostname { get; set; }
				public string Username { get; set; }
				public string Password { get; set; }
				public string PasswordCipherBase64 { get; set; }
				public string BridgeType { get; set; }
				public bool Disabled { get; set; }
				/// <summary>
				/// The conferencing or proxy node whose client API serves the conference layouts.
				/// </summary>
				public string ConferenceAndProxyNode { get; set; }

				public BridgeConfig()
				{
				}

				public BridgeConfig(ConfigDBbridgeModel bridge)
				{
						Id = bridge.Id;
						Name = bridge.Name;
						Hostname = bridge.Address;
						Username = bridge.Username;
						PasswordCipherBase64 = bridge.Password;
						BridgeType = bridge.ConnectionType == 5 ? "ciscocms" : bridge.ConnectionType == 4 ? "pexip" : null;
						Disabled = !bridge.Enabled;
						ConferenceAndProxyNode = bridge.ConferenceAndProxyNode;
				}

				public bool Equals(BridgeConfig bc)
				{
						return bc != null && bc.Id == Id && bc.Name == Name && bc.Hostname == Hostname && bc.Username == Username
								&& bc.PasswordCipherBase64 == PasswordCipherBase64 && bc.BridgeType == BridgeType && bc.Disabled == Disabled
								&& bc.ConferenceAndProxyNode == ConferenceAndProxyNode;
				}
		}
}
