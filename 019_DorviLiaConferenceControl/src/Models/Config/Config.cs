/*
 * Holds the application's configuration, compares two configurations field by field, and builds a
 * reduced settings view from one. Config carries connection, proxy, licence, OAuth, bridge and
 * core-database settings plus cached endpoint and room lists. Its constructor seeds the endpoint
 * dictionary's "endpoints" key, which Equals and AddRoomAddressToEndPoints then read by that key.
 * ConfigSettingsView copies selected Config values, version data and the names of two enums into
 * flat properties. FilterDomain, DemoConfig and KeyclaokOAuthProviderConfig are small settings
 * holders.
 */
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.ConferenceControl.Models.Config.IdentityProviderOAuthConfig;

namespace DorviLia.ConferenceControl.Models.Config
{
		/// <summary>
		/// Equality is hand-written rather than reference-based, so two configs loaded separately
		/// can be compared to detect a change.
		/// </summary>
		public class Config : IEquatable<Config>
		{
				public int ConfigVersion { get; set; }
				public bool UseOAuth { get; set; }
				public WebexConnection WebexConnection { get; set; }
				public bool UseFedRampWebex { get; set; }
				public string ChosenBridgeConnectionType { get; set; }
				public string ProxyServerAddress { get; set; }
				public string ProxyServerPort { get; set; }
				public string ProxyServerUsername { get; set; }
				public string ProxyServerPassword { get; set; }
				public bool UseProxyForWebex { get; set; }
				public int JoinConferenceStartBufferMinutes { get; set; }
				public int JoinConferenceEndBufferMinutes { get; set; }
				public int JoinArchiveMeetingsDelayMinutes { get; set; }
				public int PostponeRemovingMeetingFromList { get; set; }
				public string LicenseAPIkey { get; set; }
				[DataType(DataType.MultilineText)]
				public string LicenseKey { get; set; }
				public IdentityProviderServerConfig OAuthServerConfig { get; set; } = new IdentityProviderServerConfig();
				public IdentityProviderClientConfig OAuthClientConfig { get; set; } = new IdentityProviderClientConfig();
				public List<BridgeConfig> BridgeConfigs { get; set; } = new List<BridgeConfig>();
				public List<FilterDomain> PrivacyFilterDomains { get; set; } = new List<FilterDomain>();
				public CoreDBconnectionSettings CoreDBsettings { get; set; } = new CoreDBconnectionSettings();
				public bool IsMiniprofilerOn { get; set; }
				public bool IsSqlProfilerOn { get; set; }
				public bool HasMessageBar { get; set; }
				public bool EnablePeopleCounterReadings { get; set; } = true;

			public bool EnableOBTPWarning { get; set; } = true;

			/// <summary>
			/// The default dictionary compares keys ignoring case, so "ROOM.x.SipB2BUserAgent" and
			/// "room.x.sipb2buseragent" find the same entry; assigning a new dictionary replaces
			/// that comparer.
			/// </summary>
			public Dictionary<string, string> AdvancedSettings { get; set; } =
          new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      /// <summary>
      /// Looks up the per-room key "room.{roomAddress}.sipb2buseragent"; for example "Yes" gives
      /// true and "off" gives false, while a blank address or a missing key returns legacyValue.
      /// </summary>
      public bool IsSipB2BUserAgentEnabled(string roomAddress, bool legacyValue = false)
      {
        if (!string.IsNullOrWhiteSpace(roomAddress))
        {
          var key = $"room.{roomAddress}.sipb2buseragent";
          if (AdvancedSettings.TryGetValue(key, out var value))
          {
            var normalizedValue = value?.ToLower();
            // A present key whose value is anything other than true, yes or 1, null included,
            // yields false and does not fall back to legacyValue.
            return normalizedValue == "true" || normalizedValue == "yes" || normalizedValue == "1";
          }
        }

        return legacyValue;
      }

			/// <summary>
			/// Only the "endpoints" key is read anywhere in this class, so the dictionary acts as a
			/// single shared list.
			/// </summary>
			public ConcurrentDictionary<string, List<CoreEndpointResponse>> CoreDBvideoEndpoints { get; set; }
					= new ConcurrentDictionary<string, List<CoreEndpointResponse>>();
			public List<CoreVideRoomResponse> CoreDBvideoRooms { get; set; } = new List<CoreVideRoomResponse>();
			public string SipB2BUserAgentDomain { get; set; }

			/// <summary>
			/// Seeding the key lets Equals and AddRoomAddressToEndPoints index "endpoints" directly
			/// on any instance built here.
			/// </summary>
			public Config()
			{
				CoreDBvideoEndpoints.TryAdd("endpoints", new List<CoreEndpointResponse>());
			}

			/// <summary>
			/// Returns only the domain strings, in list order; a null or empty list gives a new
			/// empty list.
			/// </summary>
			public List<string> GetPrivacyFilterDomains()
			{
				var domainList = new List<string>();
				if (PrivacyFilterDomains == null || PrivacyFilterDomains.Count == 0)
					return domainList;

				foreach (var domain in PrivacyFilterDomains)
				{
					domainList.Add(domain.Domain);
				}

				return domainList;

			}

			public enum AuthenticationTypes
			{
				NONE,
				OAUTH,
				BASIC
			}
			/// <summary>
			/// ConfigVersion, WebexConnection, UseFedRampWebex, the buffer and delay minutes,
			/// profiler flags, AdvancedSettings and SipB2BUserAgentDomain are not compared, so
			/// configs differing only in these are equal.
			/// </summary>
			public bool Equals(Config c)
			{
				if (c.UseOAuth != UseOAuth ||
					c.EnablePeopleCounterReadings != EnablePeopleCounterReadings ||
					c.LicenseAPIkey != LicenseAPIkey ||
					c.LicenseKey != LicenseKey ||
					!String.Equals(c.ChosenBridgeConnectionType, ChosenBridgeConnectionType) ||
					c.ProxyServerAddress != ProxyServerAddress ||
					c.ProxyServerPort != ProxyServerPort ||
					c.ProxyServerUsername != ProxyServerUsername ||
					c.ProxyServerPassword != ProxyServerPassword ||
					c.UseProxyForWebex != UseProxyForWebex ||
					!OAuthClientConfig.Equals(c.OAuthClientConfig) ||
					!OAuthServerConfig.Equals(c.OAuthServerConfig) ||
					!CoreDBsettings.Equals(c.CoreDBsettings)
				)
				{
					return false;
				}

				// Bridges are paired by Id rather than by position, so the same bridges in a
				// different order still compare equal.
				if (c.BridgeConfigs.Count != BridgeConfigs.Count)
				{
					return false;
				}

				foreach (var bc in c.BridgeConfigs)
				{
					var d = BridgeConfigs.FirstOrDefault(x => x.Id == bc.Id);
					if (d == null)
						return false;

					if (!d.Equals(bc))
					{
						return false;
					}
				}

				if (c.PrivacyFilterDomains.Count != PrivacyFilterDomains.Count)
				{
					return false;
				}

				// Only the other config's domains are looked up here; together with the equal
				// counts, this checks that each of them appears in this list.
				foreach (var fDomain in c.PrivacyFilterDomains)
				{
					var f = PrivacyFilterDomains.FirstOrDefault(f => f.Equals(fDomain));

					if (f == null)
					{
						return false;
					}
				}

				// Endpoints and rooms are matched by their own Equals regardless of order, after a
				// count check.
				if (c.CoreDBvideoEndpoints["endpoints"].Count != CoreDBvideoEndpoints["endpoints"].Count)
				{
					return false;
				}

				foreach (var ep in CoreDBvideoEndpoints["endpoints"])
				{
					if (!c.CoreDBvideoEndpoints["endpoints"].Exists(e => e.Equals(ep)))
					{
						return false;
					}
				}

				if (c.CoreDBvideoRooms.Count != CoreDBvideoRooms.Count)
				{
					return false;
				}

				foreach (var cvrm in CoreDBvideoRooms)
				{
					if (!c.CoreDBvideoRooms.Exists(v => v.Equals(cvrm)))
					{
						return false;
					}
				}

				return true;
			}

			/// <summary>
			/// Updates endpoint objects in place, setting RoomAddress from the room whose UniqueId
			/// equals the endpoint's RoomId; endpoints with no matching room keep their current
			/// address. Call it after both cached lists are filled.
			/// </summary>
			public void AddRoomAddressToEndPoints()
			{
				if (CoreDBvideoEndpoints.Keys.Contains("endpoints")  &&
					CoreDBvideoRooms != null &&
					CoreDBvideoRooms.Count > 0)
				{
					CoreDBvideoEndpoints["endpoints"]
						.ForEach(ep => {
							var r = CoreDBvideoRooms.FirstOrDefault(r => r.UniqueId.Equals(ep.RoomId));
							if (r != null)
							{
								ep.RoomAddress = r.Address;
							}
						});
				}
			}
		}

		/// <summary>
		/// Copies the Config values the view needs, so later changes to the Config do not reach an
		/// already built view.
		/// </summary>
		public class ConfigSettingsView
		{
				public ConfigSettingsView(Config config, bool isLocalRequest, bool demoModeIsOn)
				{
						HasMessageBar = config.HasMessageBar;
						PeopleCounterEnabled = config.EnablePeopleCounterReadings;
						HasConfigAccess = isLocalRequest;
						ServerVersion = VersionInfo.Version;

						if (!String.IsNullOrEmpty(VersionInfo.VersionSuffix))
							ServerVersion += " " + VersionInfo.VersionSuffix;

						// With Version "2.1", suffix "beta" and build "45" the result is "2.1 beta
						// Build 45"; an empty suffix gives "2.1 Build 45".
						ServerVersion += " Build " + VersionInfo.BuildNumber;
						DemoModeIsOn = demoModeIsOn;
						// Only enum names are sent, not their numeric values.
						WarningTypes.AddRange(Enum.GetNames(typeof(SynergyControlMeeting.WarningTypes)).ToList());
						MeetingTypes.AddRange(Enum.GetNames(typeof(MeetingTypesToShowInFrontEnd)).ToList());

			        UseOAuth = config.UseOAuth;
			        // The post-logout target is taken from the server config's Instance, not from
			        // the client redirect address.
			        PostLogoutRedirectUri = config.OAuthServerConfig.Instance;
			        RedirectUri = config.OAuthClientConfig.RedirectUri;
			        ClientId = config.OAuthClientConfig.ClientId;
			        IdentityServerUrl = config.OAuthServerConfig.IdentityServerUrl;
			        IdentityServerRealm  = config.OAuthServerConfig.IdentityServerRealm;
			        // True only when at least one bridge is not disabled; an empty list gives
			        // false.
			        AtLeastOneMCUisActive = config.BridgeConfigs.Count > 0 && config.BridgeConfigs.Any(bridge => !bridge.Disabled);
				}

				public bool PeopleCounterEnabled { get; set; }
				public bool HasConfigAccess { get; set; }
				public string ServerVersion { get; set; }
				public bool DemoModeIsOn { get; set; }
				public string IdentityServerUrl { get; set; }
				public string IdentityServerRealm { get; set; }
				public string PostLogoutRedirectUri { get; set; }
				public string RedirectUri { get; set; }
				public string ClientId { get; set; }
				public bool HasMessageBar { get; set; }
				public bool UseOAuth { get; set; }
				public List<string> WarningTypes { get; set; } = new List<string>();
				public bool AtLeastOneMCUisActive { get; set; }
				public List<string> MeetingTypes { get; set; } = new List<string>();

				/// <summary>
				/// Enum.GetNames lists names by ascending value, so MeetingTypes comes out as
				/// OneTimeVMR, PreProvisionedVMR, StaticVMR, MSSkype, MSTeams, Zoom, GoogleMeet,
				/// CiscoWebex, MSTeamsPersonal, not in declaration order.
				/// </summary>
				private enum MeetingTypesToShowInFrontEnd
				{
						CiscoWebex = 10,
						MSSkype = 5,
						MSTeams = 6,
            MSTeamsPersonal = 13,
            OneTimeVMR = 2,
				PreProvisionedVMR = 3,
				StaticVMR = 4,
				Zoom = 7,
            GoogleMeet = 9
        }
		}

		public class FilterDomain : IEquatable<FilterDomain>
		{
				public string Id { get; set; }
				public string Domain { get; set; }

				/// <summary>
				/// Only Domain is compared, with exact case, so entries with different Ids but the
				/// same domain are equal.
				/// </summary>
				public bool Equals(FilterDomain fd)
				{
						if (fd.Domain != Domain)
						{
								return false;
						}
						return true;
				}

		}

		public class DemoConfig
		{
				public bool HideAdHocConferences { get; set; }
		}

		public class KeyclaokOAuthProviderConfig
		{
				public string Realm { get; set; }
				public string PublicKey { get; set; }
				public bool KeycloakOn { get; set; }
				public string ServerAddress { get; set; }
				public string ConfigClientId { get; set; }
				public string AnalyzeClientId { get; set; }
				public string ControlClientId { get; set; }
				public string AnalyzeClientSecret { get; set; }
		}
}
