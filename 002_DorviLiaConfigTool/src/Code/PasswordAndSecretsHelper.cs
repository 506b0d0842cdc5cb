/*
 * Restores stored secrets into configuration values that were submitted with placeholder secrets,
 * then prepares the values for saving. A secret made entirely of '*' characters counts as
 * unchanged. The helper reads the currently stored config through the injected IDbHandler, finds
 * the matching record by config id, connection Id or video system UniqueId, and copies the stored
 * secret over the placeholder. CheckConfigForSecretsAndPassword routes a Config by its Type or
 * ConfigId to a type-specific method, which deserializes the JSON Value, merges the secrets, calls
 * Encrypt where its model has one, and serializes the result back. The public single-item methods
 * apply the same merge to one video system or one connection.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Config.Library.Utils;
using ConnectionsHelper = DorviLia.Config.Library.Utils.ConnectionsHelper;
using System.Collections.Generic;
using System.Linq;
using Connection = DorviLia.Appliance.Core.Library.Config.Models.Connection;

namespace DorviLia.ConfigTool.Code
{
    using Config = DorviLia.Config.Library.Models.DatabaseModels.Config;

    public class PasswordAndSecretsHelper
    {
        /// <summary>
        /// Source of the currently stored configs that placeholders are filled from; every lookup
        /// in this class blocks synchronously on the returned task via Result or
        /// GetAwaiter().GetResult().
        /// </summary>
        private IDbHandler _dbHandler;

        public PasswordAndSecretsHelper(IDbHandler dbHandler)
        {
            _dbHandler = dbHandler;
        }
        /// <summary>
        /// Returns true only for a non-empty string made solely of '*'. For example "****" is true,
        /// while null, "" and "ab**" are false, so an empty secret is kept as sent rather than
        /// replaced by the stored one.
        /// </summary>
        private static bool PasswordIsObfuscated(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            return s.All(x => x == '*');
        }

        /// <summary>
        /// Checks run in a fixed order: a Type of "password" in any letter case wins over the
        /// ConfigId checks, so a password-typed config is never routed by its id. A config that
        /// matches no branch is returned unchanged, and in every branch the passed object itself is
        /// modified and returned.
        /// </summary>
        public Config CheckConfigForSecretsAndPassword(Config config)
        {
            if (config.Type.ToLower() == "password")
            {
                return CheckPasswordConfig(config);
            }

            if (config.ConfigId == (int)ConfigIds.Connections)
            {
                return CheckConnectionsSecretsAndPasswords(config);
            }

            if (config.ConfigId == (int)ConfigIds.VideoSystems)
            {
                return CheckVideoSystemsPassword(config);
            }

            if (config.ConfigId == (int)ConfigIds.NginxCertificate)
            {
                return CheckCertificatePassword(config);
            }

            if (config.ConfigId == (int)ConfigIds.AuthenticationConfiguration)
            {
                return CheckAuthTypeConfigSecret(config);
            }

            return config;
        }

        /// <summary>
        /// The basic-auth password and the Analyze client secret are each restored on their own
        /// from the stored config when they are placeholders. When there is no stored config, or it
        /// does not parse, Encrypt and reserialization still run, so the submitted values are saved
        /// as given.
        /// </summary>
        private Config CheckAuthTypeConfigSecret(Config config)
        {
            if (!config.HasValue)
            {
                return config;
            }

            AuthTypeInformation authenticationValues = JsonConvert.DeserializeObject<AuthTypeInformation>(config.Value);
            if (authenticationValues == null)
            {
                return config;
            }

            // The stored record is read by the fixed AuthenticationConfiguration id, not by the
            // incoming config's ConfigId.
            Config existingConfig = _dbHandler.GetConfig((int)ConfigIds.AuthenticationConfiguration).Result;
            if (existingConfig != null && existingConfig.HasValue)
            {
                AuthTypeInformation existingAuthenticationVals = JsonConvert.DeserializeObject<AuthTypeInformation>(existingConfig.Value);

                if (existingAuthenticationVals != null)
                {
                    if (PasswordIsObfuscated(authenticationValues.basicAuthenticationInfo.Password))
                    {
                        authenticationValues.basicAuthenticationInfo.Password = existingAuthenticationVals.basicAuthenticationInfo.Password;
                    }

                    if (PasswordIsObfuscated(authenticationValues.AnalyzeClientSecret))
                    {
                        authenticationValues.AnalyzeClientSecret = existingAuthenticationVals.AnalyzeClientSecret;
                    }
                }
            }


            // Encrypt runs on the merged object, after the stored values have been copied in, and
            // its serialized form then replaces the submitted Value.
            authenticationValues.Encrypt();
            config.Value = JsonConvert.SerializeObject(authenticationValues);
            return config;
        }

        private Config CheckCertificatePassword(Config config)
        {
            if (!config.HasValue)
            {
                return config;
            }

            // The certificate config follows the same pattern as the authentication config, but
            // with a single passPhrase field.
            NginxCertificateViewModel newCertificateCredentials = JsonConvert.DeserializeObject<NginxCertificateViewModel>(config.Value);
            if (newCertificateCredentials == null)
            {
                return config;
            }

            Config existingConfig = _dbHandler.GetConfig((int)ConfigIds.NginxCertificate).Result;
            // The stored config is only parsed when the new passphrase is a placeholder; a real
            // passphrase goes straight to Encrypt.
            if (PasswordIsObfuscated(newCertificateCredentials.passPhrase) && existingConfig.HasValue)
            {
                NginxCertificateViewModel existingCertificateCredentials = JsonConvert.DeserializeObject<NginxCertificateViewModel>(existingConfig.Value);
                if (existingCertificateCredentials != null)
                {
                    newCertificateCredentials.passPhrase = existingCertificateCredentials.passPhrase;
                }
            }

            newCertificateCredentials.Encrypt();
            config.Value = JsonConvert.SerializeObject(newCertificateCredentials);
            return config;
        }

        /// <summary>
        /// Public so that callers holding a list can reuse the merge. Each entry whose Password is
        /// a placeholder takes the Password of the stored entry with the same UniqueId, and entries
        /// with no stored match keep the placeholder. The list is changed in place and the same
        /// instance is returned, and no Encrypt call happens here.
        /// </summary>
        public List<VideoSystemVM> CheckVideoSystemsPassword(List<VideoSystemVM> videoSystems)
        {
            Config existingConfig = _dbHandler.GetConfig(ConfigIds.VideoSystems).GetAwaiter().GetResult();
            if (!existingConfig.HasValue)
            {
                return videoSystems;
            }
            // Stored entries are read as VideoSystemViewModel while incoming ones are
            // VideoSystemVM; only UniqueId and Password link the two.
            var existingVideoSystems = JsonConvert.DeserializeObject<List<VideoSystemViewModel>>(existingConfig.Value);
            if (existingVideoSystems == null)
            {
                return videoSystems;
            }
            foreach (var videoSystem in videoSystems)
            {
                if (PasswordIsObfuscated(videoSystem.Password))
                {
                    VideoSystemViewModel existingVideoSystem = existingVideoSystems.Find(vs => vs.UniqueId == videoSystem.UniqueId);
                    if (existingVideoSystem != null)
                    {
                        videoSystem.Password = existingVideoSystem.Password;
                    }
                }
            }

            return videoSystems;
        }

        /// <summary>
        /// Config overload: deserializes the Value, hands the list to the overload above and writes
        /// the merged list back as JSON.
        /// </summary>
        private Config CheckVideoSystemsPassword(Config config)
        {
            if (!config.HasValue)
            {
                return config;
            }

            List<VideoSystemVM> videoSystems = JsonConvert.DeserializeObject<List<VideoSystemVM>>(config.Value);
            if (videoSystems == null)
            {
                return config;
            }

            videoSystems = CheckVideoSystemsPassword(videoSystems);
            config.Value = JsonConvert.SerializeObject(videoSystems);

            return config;
        }

        /// <summary>
        /// Handles configs whose Value is a JSON string. Example: a Value of "\"****\""
        /// deserializes to "****"; if the stored Value also holds a string, Value becomes that
        /// stored string passed through EncryptionHelper.tryEncrypt and serialized again. Any
        /// non-placeholder password leaves Value exactly as received.
        /// </summary>
        private Config CheckPasswordConfig(Config config)
        {
            if (!config.HasValue)
            {
                return config;
            }

            string password = JsonConvert.DeserializeObject<string>(config.Value);
            if (password == null)
            {
                return config;
            }

            // Looked up by the incoming ConfigId, because any config can carry the password Type.
            Config existingConfig = _dbHandler.GetConfig(config.ConfigId).Result;

            if (PasswordIsObfuscated(password) && existingConfig.HasValue)
            {
                string existingPassword = JsonConvert.DeserializeObject<string>(existingConfig.Value);

                if (existingPassword != null)
                {
                    config.Value = JsonConvert.SerializeObject(EncryptionHelper.tryEncrypt(existingPassword));
                }
            }

            return config;
        }

        /// <summary>
        /// Works through every connection in the list, grouped by ConnectionType. Each group casts
        /// the connection to its model class, restores placeholder fields from the stored
        /// connection with the same Id, and calls Encrypt whether or not a stored match exists.
        /// Types outside these groups pass through untouched. If either list cannot be parsed, the
        /// config is returned unchanged.
        /// </summary>
        private Config CheckConnectionsSecretsAndPasswords(Config config)
        {
            if (!config.HasValue)
            {
                return config;
            }

            List<Connection> connections = ConnectionsHelper.GetConnections(config.Value);

            Config existingConfig = _dbHandler.GetConfig(config.ConfigId).Result;
            List<Connection> existingConnections = ConnectionsHelper.GetConnections(existingConfig.Value);

            if (connections == null || existingConnections == null)
            {
                return config;
            }

            //Calendar
            foreach (var calendar in connections.Where(c => c.ConnectionType == ConnectionType.EWS ||
                                                            c.ConnectionType == ConnectionType.Google ||
                                                            c.ConnectionType == ConnectionType.SAML ||
                                                            c.ConnectionType == ConnectionType.Graph ||
                                                            c.ConnectionType == ConnectionType.Eway ||
                                                            c.ConnectionType == ConnectionType.ICal))
            {
                // All six calendar types share one model, and the EWS password, the Graph client
                // secret and the Google file contents are each checked whatever the specific
                // calendar type is.
                var calendarConnection = calendar as CalendarConnectionTypeViewModel;

                // The pattern match finds the stored connection by Id and also requires it to be
                // the same model type; a mismatch skips the merge but not the Encrypt call below.
                if (existingConnections.Find(c => c.Id == calendar.Id) is CalendarConnectionTypeViewModel existingCalendar)
                {
                    if (PasswordIsObfuscated(calendarConnection.EwsPassword))
                    {
                        calendarConnection.EwsPassword = existingCalendar.EwsPassword;
                    }

                    if (PasswordIsObfuscated(calendarConnection.GraphClientSecret))
                    {
                        calendarConnection.GraphClientSecret = existingCalendar.GraphClientSecret;
                    }

                    if (PasswordIsObfuscated(calendarConnection.GoogleFileContents))
                    {
                        calendarConnection.GoogleFileContents = existingCalendar.GoogleFileContents;
                    }

                }

                calendarConnection.Encrypt();
            }

            //MCU
            foreach (var mcu in connections.Where(m => m.ConnectionType == ConnectionType.pexip || m.ConnectionType == ConnectionType.barco))
            {
                // pexip and barco share the MCU model, whose secret is the lowercase password
                // field.
                var mcuConnection = mcu as MCU;

                if (existingConnections.Find(c => c.Id == mcu.Id) is MCU existingMCU)
                {
                    if (PasswordIsObfuscated(mcuConnection.password))
                    {
                        mcuConnection.password = existingMCU.password;
                    }
                }

                mcuConnection.Encrypt();
            }

            //VCS
            foreach (var vcs in connections.Where(m => m.ConnectionType == ConnectionType.ciscovcs))
            {
                // ciscovcs uses its own CiscoVCS model with a capitalized Password field.
                var mcuConnection = vcs as CiscoVCS;

                if (existingConnections.Find(c => c.Id == vcs.Id) is CiscoVCS existingMCU)
                {
                    if (PasswordIsObfuscated(mcuConnection.Password))
                    {
                        mcuConnection.Password = existingMCU.Password;
                    }
                }

                mcuConnection.Encrypt();
            }

            //CloudGateway
            foreach (var gw in connections.Where(m => m.ConnectionType == ConnectionType.cloudgateway))
            {
                // Only the tenant secret inside GatewaySecurity is merged for cloud gateways.
                var gatewayCloudConnection = gw as GatewayCloudConnection;

                if (existingConnections.Find(c => c.Id == gw.Id) is GatewayCloudConnection existingGw)
                {
                    if (PasswordIsObfuscated(gatewayCloudConnection.GatewaySecurity.GatewayTenantSecret))
                    {
                        gatewayCloudConnection.GatewaySecurity.GatewayTenantSecret = existingGw.GatewaySecurity.GatewayTenantSecret;
                    }
                }

                gatewayCloudConnection.Encrypt();
            }

            //Webex
            foreach (var webex in connections.Where(c => c.ConnectionType == ConnectionType.webex ||
                                                            c.ConnectionType == ConnectionType.Webex_ICalCode ||
                                                            c.ConnectionType == ConnectionType.CalendarCloud ||
                                                            c.ConnectionType == ConnectionType.Webex_Manifest ||
                                                            c.ConnectionType == ConnectionType.CalendarCloud_Manifest))
            {
                // These five Webex and calendar-cloud types are all handled as WebexConnection,
                // and only webexClientSecret is merged.
                var webexConnection = webex as WebexConnection;

                if (existingConnections.Find(c => c.Id == webex.Id) is WebexConnection existingCalendar)
                {
                    if (PasswordIsObfuscated(webexConnection.webexClientSecret))
                    {
                        webexConnection.webexClientSecret = existingCalendar.webexClientSecret;
                    }

                }

                webexConnection.Encrypt();
            }

            // The whole list, including connection types that were left untouched, is serialized
            // back and replaces the submitted Value.
            config.Value = JsonConvert.SerializeObject(connections);
            return config;

        }

        /// <summary>
        /// When the submitted password is a placeholder, it is replaced by the stored password for
        /// the same UniqueId, passed through EncryptionHelper.tryDecrypt. The returned object
        /// therefore carries the decrypted password, not the stored form. A non-placeholder
        /// password returns at once, without a database read.
        /// </summary>
        public EndpointConnectionTest CheckSingleVideoSystem(EndpointConnectionTest videoSystem)
        {
            if (!PasswordIsObfuscated(videoSystem.password))
            {
                return videoSystem;
            }


            Config existingVideoSystems = _dbHandler.GetConfig(ConfigIds.VideoSystems).GetAwaiter().GetResult();
            if (!existingVideoSystems.HasValue)
            {
                return videoSystem;
            }
            var existingVideoSystem = JsonConvert.DeserializeObject<List<VideoSystemViewModel>>(existingVideoSystems.Value);
            if (existingVideoSystem == null)
            {
                return videoSystem;
            }

            var existingVideoSystemVM = existingVideoSystem.Find(v => v.UniqueId == videoSystem.uniqueid);
            if (existingVideoSystemVM != null)
            {
                videoSystem.password = EncryptionHelper.tryDecrypt(existingVideoSystemVM.Password);
            }

            return videoSystem;
        }

        /// <summary>
        /// Single-connection counterpart of CheckConnectionsSecretsAndPasswords, matching the
        /// stored Connections config by Id. Unlike the list version, each calendar type restores
        /// just one field: EWS its EwsPassword; Graph, Eway and ICal the Graph client secret;
        /// Google and SAML the Google file contents. Webex_ICalCode uses WebexConnectionv2 and the
        /// two manifest types use WebexManifestConnection. Encrypt runs at the end even when no
        /// stored connection matches.
        /// </summary>
        public Connection CheckSingleConnectionSecretOrPassword(Connection connection)
        {
            Config existingConfig = _dbHandler.GetConfig(ConfigIds.Connections).GetAwaiter().GetResult();

            List<Connection> existingConnections = ConnectionsHelper.GetConnections(existingConfig.Value);

            var existingConnection = existingConnections.Find(c => c.Id == connection.Id);
            if (existingConnection != null)
            {
                //Calendar
                if (connection.ConnectionType == ConnectionType.EWS)
                {
                    var existingCalendar = existingConnection as CalendarConnectionTypeViewModel;
                    var newCalendar = connection as CalendarConnectionTypeViewModel;


                    // Both casts must succeed before anything is copied; a connection object that
                    // does not match the model expected for its type keeps its secret as sent.
                    if (existingCalendar != null && newCalendar != null && PasswordIsObfuscated(newCalendar.EwsPassword))
                    {
                        newCalendar.EwsPassword = existingCalendar.EwsPassword;
                    }
                }
                else if (connection.ConnectionType == ConnectionType.Graph ||
                         connection.ConnectionType == ConnectionType.Eway ||
                         connection.ConnectionType == ConnectionType.ICal)
                {
                    var existingCalendar = existingConnection as CalendarConnectionTypeViewModel;
                    var newCalendar = connection as CalendarConnectionTypeViewModel;


                    if (existingCalendar != null && newCalendar != null && PasswordIsObfuscated(newCalendar.GraphClientSecret))
                    {
                        newCalendar.GraphClientSecret = existingCalendar.GraphClientSecret;
                    }
                }
                else if (connection.ConnectionType == ConnectionType.Google ||
                         connection.ConnectionType == ConnectionType.SAML)
                {
                    var existingCalendar = existingConnection as CalendarConnectionTypeViewModel;
                    var newCalendar = connection as CalendarConnectionTypeViewModel;


                    if (existingCalendar != null && newCalendar != null && PasswordIsObfuscated(newCalendar.GoogleFileContents))
                    {
                        newCalendar.GoogleFileContents = existingCalendar.GoogleFileContents;
                    }
                }

                //MCU
                else if (connection.ConnectionType == ConnectionType.pexip || connection.ConnectionType == ConnectionType.barco)
                {
                    var existingMcu = existingConnection as MCU;
                    var newMcu = connection as MCU;

                    if (existingMcu != null && newMcu != null && PasswordIsObfuscated(newMcu.password))
                    {
                        newMcu.password = existingMcu.password;
                    }
                }

                //VCS
                else if (connection.ConnectionType == ConnectionType.ciscovcs)
                {
                    var existingMcu = existingConnection as CiscoVCS;
                    var newMcu = connection as CiscoVCS;

                    if (existingMcu != null && newMcu != null && PasswordIsObfuscated(newMcu.Password))
                    {
                        newMcu.Password = existingMcu.Password;
                    }
                }
                else if (connection.ConnectionType == ConnectionType.cloudgateway)
                {
                    var existing = existingConnection as GatewayCloudConnection;
                    var newVal = connection as GatewayCloudConnection;

                    if (existing != null && newVal != null && PasswordIsObfuscated(newVal.GatewaySecurity.GatewayTenantSecret))
                    {
                        newVal.GatewaySecurity.GatewayTenantSecret = existing.GatewaySecurity.GatewayTenantSecret;
                    }

                }
                //Webex
                else if (connection.ConnectionType == ConnectionType.Webex_ICalCode)
                {

                    var existingCalendar = existingConnection as WebexConnectionv2;
                    var newCalendar = connection as WebexConnectionv2;


                    if (existingCalendar != null && newCalendar != null && PasswordIsObfuscated(newCalendar.webexClientSecret))
                    {
                        newCalendar.webexClientSecret = existingCalendar.webexClientSecret;
                    }
                }
                else if (connection.ConnectionType == ConnectionType.Webex_Manifest ||
                         connection.ConnectionType == ConnectionType.CalendarCloud_Manifest)
                {

                    var existingCalendar = existingConnection as WebexManifestConnection;
                    var newCalendar = connection as WebexManifestConnection;


                    if (existingCalendar != null && newCalendar != null && PasswordIsObfuscated(newCalendar.webexClientSecret))
                    {
                        newCalendar.webexClientSecret = existingCalendar.webexClientSecret;
                    }
                }

            }

            connection.Encrypt();
            return connection;



        }
    }
}
