/*
 * Derives the emulator login users from application settings: Poly entries first, then Cisco
 * entries, each named by endpoint alias with a decrypted password. Which entries appear depends on
 * whether the process runs in the suite cloud.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Library;
using DorviLia.SMS.Library;
using System.Text.Json;
using DorviLia.JOIN.Webserver.Auth;

namespace DorviLia.JOIN.Webserver
{
    public static class ConfigHelper
    {
        private static string legacyDefaultPassword = "<ENCRYPTED_LEGACY_DEFAULT_PASSWORD>";

        public static ApplicationSettings? ApplicationSettingsOverride { get; set; }

        public static List<EWSEmulatorUser> GetUsers(ApplicationSettings applicationSettings)
        {
            var users = new List<EWSEmulatorUser>();
            AddPolyDevices(users, applicationSettings);
            AddCiscoDevices(users, applicationSettings);
            return users;
        }
        
        private static void AddPolyDevices(List<EWSEmulatorUser> users, ApplicationSettings applicationSettings)
        {
            var suiteCloudHelper = new SuiteCloudHelper();
            var password = "";
            // All Poly users share one password. It is the configured one if set, otherwise the
            // legacy default outside the cloud; in the cloud with no configured password no Poly
            // users are added at all.
            if (!string.IsNullOrEmpty(applicationSettings.APIEWSEmulatorPassword))
            {
                password = EncryptionHelper.tryDecrypt(applicationSettings.APIEWSEmulatorPassword);
            }
            else
            {
                if (!suiteCloudHelper.IsInSuiteCloud())
                {
                    password = EncryptionHelper.tryDecrypt(legacyDefaultPassword);
                }
                else
                {
                    return;
                }
            }
            foreach (var endpoint in applicationSettings.endpoints)
            {
                // An endpoint qualifies if any of its video systems is flagged polycom, and it
                // yields one user however many such systems it has.
                if (endpoint.VideoSystems.Any(v => v.polycom))
                {
                    users.Add(new EWSEmulatorUser { Username = endpoint.Alias, Password = password, Role = "Poly" });
                }
            }
        }
        
        private static void AddCiscoDevices(List<EWSEmulatorUser> users, ApplicationSettings applicationSettings)
        {
            var suiteCloudHelper = new SuiteCloudHelper();
            // Cisco users exist only in the cloud, each with its own per-endpoint password, and
            // endpoints without one are skipped. In the cloud, an endpoint with both Poly and
            // macro-capable systems yields two users with the same alias, one per role.
            if (!suiteCloudHelper.IsInSuiteCloud())
            {
                return;
            }
            foreach (var endpoint in applicationSettings.endpoints)
            {
                if (endpoint.VideoSystems.Any(v => v.SupportsMacros()) && 
                    !string.IsNullOrEmpty(endpoint.MacroMeetingsAPIPassword))
                {
                    users.Add(new EWSEmulatorUser
                    {
                        Username = endpoint.Alias,
                        Password = EncryptionHelper.tryDecrypt(endpoint.MacroMeetingsAPIPassword),
                        Role = "Cisco"
                    });
                }
            }
        }
    }
}
