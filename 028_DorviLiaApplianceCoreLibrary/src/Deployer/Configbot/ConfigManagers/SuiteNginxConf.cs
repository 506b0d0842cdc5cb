/*
 * Generates the complete nginx.conf for the suite appliance as one text block, writes it only when
 * it differs from the live file, and manages the symlinks that choose which key and certificate
 * nginx serves. GetConfig first runs three setters that store per-instance state: TLS protocols
 * and Keycloak flags, which are cached per configuration set id, the message bar text, and the
 * rate limit values. It then builds location fragments from that state and splices them into the
 * template in GetConfigString, so the setters must run before any fragment getter reads the
 * fields. Create and IsChanged do work only on Linux and compare the generated text with
 * /etc/nginx/nginx.conf. IsCertConfigurationsChanged, CreateCertLinksIfNeeded and the two link
 * methods point the linkedkey/linkedcert links at either the external pair or the local
 * self-signed pair.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.Crossplatform;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers
{
    /// <summary>
    /// Instances carry state between calls: the cached configuration set, the TLS string, the
    /// Keycloak flags, the message bar text and the rate limit values. The fragment getters only
    /// work correctly on an instance whose GetConfig or IsChanged has already run the setters.
    /// </summary>
    public class SuiteNginxConf : IConfigurationManager
    {
        /// <summary>
        /// Read once per process from RUN_CONFIGV2, defaulting to false. When true, the legacy
        /// /config locations become 302 redirects to /configv2/config-migrated instead of proxying.
        /// Because the field is static readonly, a change to the variable takes effect only after
        /// the process restarts.
        /// </summary>
        private static readonly bool _redirectLegacyConfigToConfigV2 = EnvironmentVariable.GetBool("RUN_CONFIGV2", false);
        private readonly ILogger<SuiteNginxConf> _logger;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Fixed /tmp staging paths. The external pair is passed as the temporary file when
        /// IsCertConfigurationsChanged writes the external key and certificate.
        /// </summary>
        public const string _nginxKeyTmp = "/tmp/externalkey.pem";
        public const string _nginxCertTmp = "/tmp/externalcert.pem";
        public const string _nginxLocakKeyTmp = "/tmp/key.pem";
        public const string _nginxSelfsingCertTmp = "/tmp/cert.pem";

        /// <summary>
        /// Symlink paths that the 443 server reads through ssl_certificate_key and ssl_certificate.
        /// They point at either the external pair or the local self-signed pair, so switching
        /// certificates means relinking and not rewriting nginx.conf.
        /// </summary>
        private static readonly string _nginxLinkedKey = Path.Combine(FilepathsHelper.Get_certificatesfolder(),"linkedkey.pem");
        private static readonly string _nginxLinkedCert = Path.Combine(FilepathsHelper.Get_certificatesfolder(), "linkedcert.pem");
        /// <summary>
        /// Files that hold an externally supplied key and certificate. They are written from the
        /// content given to IsCertConfigurationsChanged and become link targets through
        /// CreateExternalCertLink.
        /// </summary>
        public static readonly string _nginxKey = Path.Combine(FilepathsHelper.Get_certificatesfolder(), "externalkey.pem");
        public static readonly string _nginxCert = Path.Combine(FilepathsHelper.Get_certificatesfolder(), "externalcert.pem");
        /// <summary>
        /// Local key and self-signed certificate used as fallback link targets.
        /// IsCertConfigurationsChanged compares the current link targets with these exact strings
        /// to detect whether the links already use the self-signed pair.
        /// </summary>
        public static readonly string _nginxLocalKey = Path.Combine(FilepathsHelper.Get_certificatesfolder(), "key.pem");
        public static string _nginxSelfsingCert = Path.Combine(FilepathsHelper.Get_certificatesfolder(), "cert.pem");
        /// <summary>
        /// Basic-auth users file named in the auth_basic_user_file directives for /control/,
        /// /config/ and the migration redirect.
        /// </summary>
        private readonly string _nginxLocalwebusersfile;
        private readonly string _nginxConfLinux;
        /// <summary>
        /// Staging copy in the base tmp folder, passed together with the live path to the
        /// SharedFileGenerator helpers.
        /// </summary>
        private readonly string _nginxTmp;
        private readonly string FolderStaticWebpage;
        /// <summary>
        /// ssl_protocols value for both SSL servers. It is recomputed only when a new configuration
        /// set id is seen.
        /// </summary>
        private string _nginxTlsVersions;

        /// <summary>
        /// The message bar text; an empty value means all three GetMessageBarReplacing methods
        /// return no sub_filter lines.
        /// </summary>
        private string _messageBarText;
        /// <summary>
        /// Tokens that nginx sub_filter searches for in proxied HTML. The insight bar goes before
        /// &lt;/html&gt;, while the config and control bars go right after their tokens.
        /// </summary>
        private const string _insightMessageBarReplace = "</html>";
        private const string _configMessageBarReplace = "<body>";
        private const string _controlMessageBarReplace = "<div id=\"messageBar\"></div>";

        /// <summary>
        /// Both flags are set in SetTlsIfNewConfigset, so they change only when the configuration
        /// set id changes.
        /// </summary>
        private bool _isKeyCloakActive;
        private bool _protectConfigMigrationRedirectWithBasicAuth;
        /// <summary>
        /// The last configuration set whose id was processed. Comparing ids lets repeated GetConfig
        /// calls with the same set skip the TLS recomputation.
        /// </summary>
        private ChangedConfigurationSet _lastUsedConfigurationset;

        /// <summary>
        /// Set by configureRatelimit on every GetConfig call. The zone definition and the burst
        /// value are inserted into the http block, so they throttle every server in the file.
        /// </summary>
        private string _rateLimitSuiteDefinition;
        private string _defaultSuiteLimitName;
        private string _suitePerSecondRate;
        private string _suiteBurstRate;

        /// <summary>
        /// Writes the whole /etc/nginx/nginx.conf; the basic-auth users file sits in the DorviLia
        /// config folder, and the static pages under the folder that the config serves as root.
        /// </summary>
        public SuiteNginxConf(ILoggerFactory loggerFactory, DorviLiaOsTypes currentos)
            : base("SuiteNginxConf", currentos, ConfigchangeConsequenceEnum.RestartTheService)
        {
            // The factory is kept so each helper call below can create its own typed logger.
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<SuiteNginxConf>();
            // Absolute live config path; Create and IsChanged compare the generated text against
            // this file.
            _nginxConfLinux = Path.Combine("/", "etc", "nginx", "nginx.conf");
            _nginxTmp = Path.Combine(FilepathsHelper.Get_tmpfolder_BASE(), "nginx.conf");
            // The webusers file lives in the config folder, not under /etc/nginx.
            _nginxLocalwebusersfile = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "webusers");
            // Only CreateWwwStaticDirForUpgrade uses this folder.
            FolderStaticWebpage = FilepathsHelper.Get_LogBundleWebsiteDirectory;
            // The zone name must match in both the limit_req_zone definition and the limit_req
            // directive, so both are built from this one field.
            _defaultSuiteLimitName = "suitelimit";
        }

        /// <summary>
        /// Used by upgradeworker, test this before changing, since the upgrader already has a live copy of this class, and this may be upgraded
        /// before nginx is updated - this might be run with an old-style configset of nginx
        /// </summary>
        public void CreateWwwStaticDirForUpgrade()
        {
            // Directory.CreateDirectory also creates missing parents; the check simply skips the
            // call when the folder already exists.
            if (!Directory.Exists(FolderStaticWebpage))
            {
                Directory.CreateDirectory(FolderStaticWebpage);
            }
        }

        /// <summary>
        /// Creates a configfile with password, and stores it to /tmp/ until restart
        /// </summary>
        /// <returns>Whether there were change in file relative the live location, and a restart should be done</returns>
        public override bool Create(ChangedConfigurationSet currentDeployedConfigInDatabase)
        {

            // On any other OS nothing is written and false is returned, so no restart follows.
            if (CurrentOs == DorviLiaOsTypes.Linux)
            {
                // The whole generated file is passed as a single list entry. The helper's result
                // reports whether the live file changed and a restart is due. The trailing false
                // differs from the true passed in IsChanged; its effect is defined by
                // SharedFileGenerator.
                return SharedFileGenerator.WriteTextFileIfChanged(_nginxConfLinux, _nginxTmp, new List<string>() { GetConfig(currentDeployedConfigInDatabase) }, _logger, false);
            }
            return false;
        }
        /// <summary>
        /// Builds the full config text. Calling it mutates instance fields through the setters, so
        /// IsChanged and Create both leave the same state behind as a direct call.
        /// </summary>
        public override string GetConfig(ChangedConfigurationSet currentDeployedConfigInDatabase)
        {
            // Must run first. It sets _isKeyCloakActive and the migration-redirect flag, which the
            // GetBasicAuth methods below read.
            SetTlsIfNewConfigset(currentDeployedConfigInDatabase);
            // Must run before the three GetMessageBarReplacing calls, which read _messageBarText.
            SetMessageBarIfSetInConfig(currentDeployedConfigInDatabase);

            // Runs on every call, unlike the TLS setter, so rate values are refreshed even when
            // the configuration set id has not changed.
            configureRatelimit(currentDeployedConfigInDatabase);

            // This value is spliced into the apitoken query argument that the /api/v5/report/
            // location appends to requests.
            var grafanaApiToken = "";

            // Set authentication based on _isKeyCloakActive value
            string basicAuthForControl = GetBasicAuthForControl();
            // The exact-match migration location is always emitted; only its auth lines depend on
            // the flag.
            string basicAuthForConfigMigrationRedirect = GetBasicAuthForConfigMigrationRedirect();
            string configV2MigrationLocationConfig = GetConfigV2MigrationLocationConfig(basicAuthForConfigMigrationRedirect);
            // The legacy config fragment needs the auth string and the message bar string, so both
            // are built before it.
            string basicAuthForConfig = GetBasicAuthForConfig();
            string messageBarTextReplacingConfig = GetMessageBarReplacingForConfig();
            // Yields either the two redirect locations or the proxying /config/ location,
            // depending on RUN_CONFIGV2.
            string legacyConfigLocationConfig = GetLegacyConfigLocationConfig(basicAuthForConfig, messageBarTextReplacingConfig);

            // Example: with Keycloak active, no message bar and RUN_CONFIGV2 false, the /control/
            // and /config/ locations get blank lines where the auth_basic and sub_filter
            // directives would otherwise appear.
            return GetConfigString(
                basicAuthForControl,
                configV2MigrationLocationConfig,
                legacyConfigLocationConfig,
                _nginxLinkedKey,
                _nginxLinkedCert,
                _nginxTlsVersions,
                grafanaApiToken,
                GetMessageBarReplacingForInsight(),
                GetMessageBarReplacingForControl()
            );
        }

        // method that sets the rate limit fields, gets the persecond rate from config using the nginxconfigparam 
        private void configureRatelimit(ChangedConfigurationSet configurationSet)
        {
            // A fresh parameter object is built from the set on every call.
            var nginxConfig = new NginxConfigParameters(configurationSet, _loggerFactory.CreateLogger<NginxConfigParameters>());
            _suitePerSecondRate = nginxConfig.GetSuiteNginxPerSecondRateLimit();
            // Example: a rate of "10" produces "limit_req_zone $binary_remote_addr
            // zone=suitelimit:10m rate=10r/s;". Here 10m is the size of the shared memory zone
            // that tracks each client address.
            _rateLimitSuiteDefinition = $"limit_req_zone $binary_remote_addr zone={_defaultSuiteLimitName}:10m rate={_suitePerSecondRate}r/s;";
            // Used as burst= in limit_req. Because nodelay is set, requests within the burst are
            // served at once, and requests beyond it get the 429 status configured in the
            // template.
            _suiteBurstRate = nginxConfig.CalculateSuiteNginxBursRate();

        }

        /// <summary>
        /// Generates the config the same way Create does, including the setter side effects, but
        /// only compares it with the live file.
        /// </summary>
        public override bool IsChanged(ChangedConfigurationSet currentDeployedConfigInDatabase)
        {
            bool filesDifferent = false;
            if (CurrentOs == DorviLiaOsTypes.Linux)
            {
                // Passes true as the last argument, whereas Create passes false.
                filesDifferent = SharedFileGenerator.IsFileChanged(_nginxConfLinux, _nginxTmp, new List<string>() { GetConfig(currentDeployedConfigInDatabase) }, _logger, true);
            }
            return filesDifferent;
        }

        /// <summary>
        /// Compares anc changes  an external provided outside Certificate with the current used certificate. Chnages silnk befor returning true .
        /// If not,true is returned
        /// </summary>
        /// <returns>False if they are equal</returns>
        public bool IsCertConfigurationsChanged(string keyfilecontent, string certfilecontent)
        {
            // When either content is blank, any external content is ignored and both links must
            // point to the self-signed pair.
            if (string.IsNullOrWhiteSpace(keyfilecontent) || string.IsNullOrWhiteSpace(certfilecontent))
            {
                // The resolved link target is returned through the out argument. It is compared as
                // an exact string with paths built the same way in the static fields.
                ReadLinkTarget.Run(_loggerFactory.CreateLogger<ReadLinkTarget>(), _nginxLinkedCert, out string targetCert);
                ReadLinkTarget.Run(_loggerFactory.CreateLogger<ReadLinkTarget>(), _nginxLinkedKey, out string targetkey);
                // Both links must match. If only one of them points at the self-signed pair, both
                // are recreated and the method returns true.
                if (targetCert == _nginxSelfsingCert && targetkey == _nginxLocalKey)
                {
                    return false;
                }
                else
                {
                    CreateSelfSignedCertLink();
                    // The links are already switched when true is returned, so the caller only
                    // needs to act on the change.
                    return true;
                }
            }
            //Create the Cert and Key file, only if it will differ from what is used now.
            List<string> certList = certfilecontent.Split("\n").ToList();
            // The key and certificate text is split into lines so the writer can compare and write
            // them line by line.
            List<string> keyList = keyfilecontent.Split("\n").ToList();

            // Both files are written before the links are inspected, so the external files hold
            // the current content before any link points at them.
            bool keyfileChanged;
            bool certfileChanged;

            //Ensure the files are written in case of re-install on top of upgraded image, file in tmp, write to nginx folder.

            keyfileChanged = SharedFileGenerator.WriteTextFileIfChanged(_nginxKey, _nginxKeyTmp, keyList, _logger, false);
            // Each flag is true when the written content differed from the existing file.
            certfileChanged = SharedFileGenerator.WriteTextFileIfChanged(_nginxCert, _nginxCertTmp, certList, _logger, false);

            //If no changes to the certificate or key, use the old ones out from the link!
            ReadLinkTarget.Run(_loggerFactory.CreateLogger<ReadLinkTarget>(), _nginxLinkedCert, out string certtarget);

            ReadLinkTarget.Run(_loggerFactory.CreateLogger<ReadLinkTarget>(), _nginxLinkedKey, out string keytarget);

            // When the links already point at the external pair, report a change only if the
            // content changed. nginx reads new content through the same links.
            if (certtarget == _nginxCert && keytarget == _nginxKey)
            {
                return keyfileChanged || certfileChanged;
            }
            else
            {
                // Otherwise the links are moved from the self-signed pair to the external pair.
                // That counts as a change even when the file content was unchanged.
                CreateExternalCertLink();
                return true;
            }
        }

        /// <summary>
        /// Check if a soft lonk for cert is missing, and if so, create the self singed ones.
        /// </summary>
        public void CreateCertLinksIfNeeded()
        {
            // If either link is missing, both are recreated and pointed at the self-signed pair.
            if (!File.Exists(_nginxLinkedKey) || !File.Exists(_nginxLinkedCert))
            {
                _logger.JalviviaInformation("Creating default links for nginx certificate");
                CreateSelfSignedCertLink();
            }
        }

        /// <summary>
        /// If this suiteconfiguration exists, the content of the configuration will be kept in memory,
        /// in order to add it as a header/footer in infoscreen (at reqest). This will again be used in replacing tokens during infoscreen setup
        /// </summary>
        /// <param name="configSet"></param>
        public void SetMessageBarIfSetInConfig(ChangedConfigurationSet configSet)
        {
            // The bar text is taken from the Name of the advanced config item.
            AdvancedconfigItem message = configSet.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Suite.SuiteMessageBar);
            if (message != null)
            {
                // The text is inserted verbatim inside the single-quoted replacement string of
                // each sub_filter directive.
                _messageBarText = message.Name;
            }
            else { _messageBarText = ""; }
        }

        /// <summary>
        /// Points both links at the external key and certificate. The first path given to
        /// CreateSoftLink is the target and the second is the link.
        /// </summary>
        private void CreateExternalCertLink()
        {
            CreateSoftLink.Run(_loggerFactory.CreateLogger<CreateSoftLink>(), _nginxKey, _nginxLinkedKey);
            CreateSoftLink.Run(_loggerFactory.CreateLogger<CreateSoftLink>(), _nginxCert, _nginxLinkedCert);
        }


        /// <summary>
        /// Public, so callers outside this class can reset the links to the self-signed pair.
        /// </summary>
        public void CreateSelfSignedCertLink()
        {
            CreateSoftLink.Run(_loggerFactory.CreateLogger<CreateSoftLink>(), _nginxLocalKey, _nginxLinkedKey);
            CreateSoftLink.Run(_loggerFactory.CreateLogger<CreateSoftLink>(), _nginxSelfsingCert, _nginxLinkedCert);
        }


        //Sets _nginxTlsVersions from Set Tls configurations.
        private void SetTlsIfNewConfigset(ChangedConfigurationSet configurationSet)
        {
            // Recomputes on the first call or when the set id differs. A later set with the same
            // id reuses the cached TLS string and flags, even if its contents differ.
            if (_lastUsedConfigurationset == null || configurationSet.ConfigurationSetId != this._lastUsedConfigurationset.ConfigurationSetId)
            {
                NginxConfigParameters nginxConfig = new NginxConfigParameters(configurationSet, _loggerFactory.CreateLogger<NginxConfigParameters>());
                _isKeyCloakActive = nginxConfig.IsKeyCloakActive;
                // Computed here so the migration flag follows the same per-id caching as the
                // Keycloak flag.
                _protectConfigMigrationRedirectWithBasicAuth = ShouldProtectConfigMigrationRedirectWithBasicAuth(configurationSet);

                //Compares the values in Config with specs about TLS 1.3 and whether we expect keystore passwords, - and also include some criteria on security (what is backwards compatible)
                nginxConfig.ApplyTlsConfigset();
                ///OBS! Sets actual values in Configuration set, - this may not behave as expected if the values are returned somewhere. ///
                _nginxTlsVersions = nginxConfig.CreateTlsString_ssl_protocols();
                // Stored only after the values are computed, so the next call with the same id
                // reuses them.
                _lastUsedConfigurationset = configurationSet;
            }
        }

        /// <summary>
        /// True only when Keycloak is on and the bootstrap migration happened during an upgrade. A
        /// null set, or missing auth or migration info, yields false through the null-conditional
        /// chain.
        /// </summary>
        private static bool ShouldProtectConfigMigrationRedirectWithBasicAuth(ChangedConfigurationSet configurationSet)
        {
            var authType = configurationSet?.GetSingleConfiguration<AuthTypeInformation>(ConfigIds.General_Settings_Authentication_Type);
            var migration = authType?.KeycloakBootstrapMigration;
            // Comparing with != true treats a null result the same as false.
            if (authType?.KeycloakOn != true)
            {
                return false;
            }

            return migration?.BootstrappedDuringUpgrade == true;
        }

        /// <summary>
        /// Returns basic auth directive for /control/ only if Keycloak is not active.
        /// If Keycloak is active, basicauth is handled by GWAM Nginx (<c>GetBasicAuthForConfig</c>) instead.
        /// requires 2.33 GWAM, please give user feedback
        /// </summary>
        private string GetBasicAuthForControl()
        {
            // When Keycloak is active this returns an empty string, so the /control/ location gets
            // no auth_basic lines.
            if (_isKeyCloakActive)
            {
                return string.Empty; // No authentication needed for control when Keycloak is active
            }
            // The "\n" puts auth_basic and auth_basic_user_file on separate lines in the output,
            // for example auth_basic "Control Tool"; followed by auth_basic_user_file with the
            // webusers path.
            return "auth_basic \"Control Tool\";\nauth_basic_user_file " + _nginxLocalwebusersfile + ";";
        }

        /// <summary>
        /// Returns basic auth directive for /config  only if Keycloak is not active.
        /// If Keycloak is active, basicauth is handled by GWAM Nginx (<c>GetBasicAuthForConfig</c>) instead.
        /// requires 2.33 GWAM, please give user feedback
        /// </summary>
        private string GetBasicAuthForConfig()
        {
            // Same rule as for control: when Keycloak is active, the legacy /config/ proxy
            // location gets no basic auth.
            if (_isKeyCloakActive)
            {
                return string.Empty; // No authentication needed for config when Keycloak is active
            }
            return "auth_basic \"Config Tool\";\nauth_basic_user_file " + _nginxLocalwebusersfile + ";";
        }

        /// <summary>
        /// Works the opposite way from the other two: auth is added only when Keycloak is on and
        /// was bootstrapped during upgrade, as decided in
        /// ShouldProtectConfigMigrationRedirectWithBasicAuth.
        /// </summary>
        private string GetBasicAuthForConfigMigrationRedirect()
        {
            if (_protectConfigMigrationRedirectWithBasicAuth == false)
            {
                return string.Empty;
            }

            return "auth_basic \"Config Tool\";\nauth_basic_user_file " + _nginxLocalwebusersfile + ";";
        }

        /// <summary>
        /// In nginx an exact "location =" match takes priority over the /configv2/ prefix location.
        /// That lets this single path carry its own optional basic auth while the rest of
        /// /configv2/ has none.
        /// </summary>
        private static string GetConfigV2MigrationLocationConfig(string basicAuthForConfigMigrationRedirect)
        {
            return @"        location = /configv2/config-migrated
        {
          " + basicAuthForConfigMigrationRedirect + @"
          proxy_pass http://localhost:5002;

          # WebSocket support
          proxy_http_version 1.1;
          proxy_set_header Upgrade $http_upgrade;
          proxy_set_header Connection ""Upgrade"";

          # Timeout settings for WebSocket
          proxy_read_timeout 3600s;
          proxy_send_timeout 3600s;

          proxy_set_header   Host $host;
          proxy_cache_bypass $http_upgrade;
          proxy_set_header   X-Forwarded-For $proxy_add_x_forwarded_for;
          proxy_set_header   X-Forwarded-Proto $scheme;
        }";
        }

        /// <summary>
        /// Static because it reads only the static RUN_CONFIGV2 flag and its arguments.
        /// </summary>
        private static string GetLegacyConfigLocationConfig(string basicAuthForConfig, string messageBarTextReplacingConfig)
        {
            if (_redirectLegacyConfigToConfigV2)
            {
                // Two exact locations cover the path with and without a trailing slash. The auth
                // and message bar arguments are not used in this branch.
                return @"        location = /config {
            return 302 /configv2/config-migrated;
        }

        location = /config/ {
            return 302 /configv2/config-migrated;
        }";
            }

            // In the interpolated verbatim string, doubled braces produce literal nginx braces,
            // and doubled quotes produce literal quotes around Upgrade and no-store.
            return $@"        location /config/
        {{
            add_header Cache-Control ""no-store"" always;
            {basicAuthForConfig}
            rewrite /config/(.*) /$1  break;
            proxy_pass http://localhost:5002/config;

            # WebSocket support
            proxy_http_version 1.1;
            proxy_set_header Upgrade $http_upgrade;
            proxy_set_header Connection ""Upgrade"";

            # Timeout settings for WebSocket
            proxy_read_timeout 3600s;
            proxy_send_timeout 3600s;


            proxy_redirect     off;
            proxy_set_header   Upgrade $http_upgrade;
            proxy_set_header   Connection keep-alive;
            proxy_set_header   Host $host;
            proxy_cache_bypass $http_upgrade;
            proxy_set_header   X-Forwarded-For $proxy_add_x_forwarded_for;
            proxy_set_header   X-Forwarded-Proto $scheme;
            {messageBarTextReplacingConfig}
        }}";
        }

        /// <summary>
        /// The injected style moves .grafana-app down 42px to make room for the fixed bar. Because
        /// sub_filter_once is on, only the first &lt;/html&gt; in a response is replaced.
        /// </summary>
        public string GetMessageBarReplacingForInsight()
        {
            if (string.IsNullOrEmpty(_messageBarText))
            {
                return string.Empty;
            }
            return @$"sub_filter '{_insightMessageBarReplace}' '<style>.grafana-app{{top: 42px;}}</style><div style=""line-height: 42px;background-color: #fffdd0;position: fixed;z-index: 4000;height: 42px;width: 100%;text-align: center; top: 0""><div style=""color: #000000; font-size: large;"">{_messageBarText}</div></div>{_insightMessageBarReplace}';
                sub_filter_once on;";
        }
        /// <summary>
        /// The bar is inserted right after the first &lt;body&gt; tag and fixed to the top of the
        /// page.
        /// </summary>
        public string GetMessageBarReplacingForConfig()
        {
            if (string.IsNullOrEmpty(_messageBarText))
            {
                return string.Empty;
            }
            return @$"sub_filter '{_configMessageBarReplace}' '{_configMessageBarReplace}<div style=""line-height: 42px;background-color: #fffdd0;z-index: 4000;height: 42px;width: 100%;text-align: center;position: fixed;top: 0""><div style=""color: #000000; font-size: large;"">{_messageBarText}</div></div>';
                sub_filter_once on;";
        }

        /// <summary>
        /// Replaces the empty messageBar div with itself followed by the bar. Unlike the other two,
        /// the style sets no position: fixed, so the bar stays in the page flow.
        /// </summary>
        public string GetMessageBarReplacingForControl()
        {
            if (string.IsNullOrEmpty(_messageBarText))
            {
                return string.Empty;
            }
            return @$"sub_filter '{_controlMessageBarReplace}' '{_controlMessageBarReplace}<div style=""line-height: 42px;background-color: #fffdd0;z-index: 4000;height: 42px;width: 100%;text-align: center; top: 0""><div style=""color: #000000; font-size: large;"">{_messageBarText}</div></div>';
                sub_filter_once on;";
        }

        // SSL dhparam  usr/local/openssl/certs/dhparam.pem: Ansible gen_dh_params
        private string GetConfigString(string basicAuthForControl, string configV2MigrationLocationConfig, string legacyConfigLocationConfig, string linkedKey, string linkedCert, string tlsVersions, string grafanaApiToken, string messageBarTextReplacingInsight, string messageBarTextReplacingControl)
        {
            // Used as the server_name of the main 443 server.
            string suiteInstanceIdentifier = "dorviliasuite";

            // Port 42006 is plain HTTP for the phonebook, while 42007 and 443 use SSL. Each string
            // is empty when the OS lacks IPv6, which leaves only the IPv4 listen lines.
            string phonebookIpv6Listeners = GetIPv6ListenerConfig("42006", false);
            string eventReceiverIpv6Listeners = GetIPv6ListenerConfig("42007", true);
            string publicHttpsIpv6Listeners = GetIPv6ListenerConfig("443", true);

            // Doubled braces produce nginx braces; single-brace placeholders are filled from the
            // arguments and fields. The 42007 server names fixed certificate paths, while the 443
            // server uses the linkedCert and linkedKey arguments. client_max_body_size 0 turns off
            // nginx's body size check.
            return $@"     #written by ExampleAuthor
     worker_processes                    4;
     pid                                 /run/nginx.pid;
     events {{
         multi_accept                    on;
         worker_connections              1024;
         use                             epoll;
     }}
     http {{
         server_tokens                   off;
         include                         mime.types;
         default_type                    application/octet-stream;
         sendfile                        off;
         tcp_nopush                      on;
         client_body_buffer_size         10K;
         client_header_buffer_size       1k;
         client_max_body_size            0;
         large_client_header_buffers     4 16k;
         client_body_timeout             12;
         client_header_timeout           12;
         keepalive_timeout               15;
         send_timeout                    10;
         {_rateLimitSuiteDefinition}
         limit_req zone={_defaultSuiteLimitName} burst={_suiteBurstRate} nodelay;
         limit_req_status 429;

         add_header Cache-Control ""no-store"" always;

         server {{
             listen 42006 default_server;
             {phonebookIpv6Listeners}
             server_name phonebook.localdomain;
                     location /
             {{
                 proxy_pass http://localhost:7008;
                 break;
             }}

         }}

         server {{
             server_name events_collector_alternative_dorvilia;
             ssl_protocols {tlsVersions};
             ssl_prefer_server_ciphers on;
             ssl_ciphers ""EECDH+AESGCM:EDH+AESGCM:AES256+EECDH:AES256+EDH:!ECDHE-RSA-AES256-SHA:!DHE-RSA-AES256-SHA"";
             ssl_ecdh_curve secp384r1;
             ssl_session_cache shared:SSL:10m;
             ssl_session_tickets off;
             ssl_stapling on;
             ssl_stapling_verify on;
             resolver 8.8.8.8 valid=300s;
             resolver_timeout 5s;
             # Disable preloading HSTS for now.  You can use the commented out header line that includes
             # the ""preload"" directive if you understand the implications.
             #add_header Strict-Transport-Security ""max-age=63072000; includeSubdomains; preload"";
             add_header Strict-Transport-Security ""max-age=63072000; includeSubdomains"";
             add_header X-Frame-Options DENY;
             add_header X-Content-Type-Options nosniff;

             listen 42007 ssl default_server;
             http2 on;
             {eventReceiverIpv6Listeners}
             ssl_certificate /usr/local/openssl/certs/linkedcert.pem;
             ssl_certificate_key /usr/local/openssl/certs/linkedkey.pem;
             ssl_dhparam /usr/local/openssl/certs/dhparam.pem;
             ssl_password_file /usr/local/etc/ssl_passwords;

             location /
             {{
                 proxy_pass http://localhost:5009;
                 break;
             }}

         }}

         server {{
             #to get more logs (access and error) into journald
             error_log syslog:server=unix:/dev/log;
             access_log syslog:server=unix:/dev/log;
             server_name {suiteInstanceIdentifier};
             ssl_protocols {tlsVersions};
             ssl_prefer_server_ciphers on;
             ssl_ciphers ""EECDH+AESGCM:EDH+AESGCM:AES256+EECDH:AES256+EDH:!ECDHE-RSA-AES256-SHA:!DHE-RSA-AES256-SHA"";
             ssl_ecdh_curve secp384r1;
             ssl_session_cache shared:SSL:10m;
             ssl_session_tickets off;
             ssl_stapling on;
             ssl_stapling_verify on;
             # Disable preloading HSTS for now.  You can use the commented out header line that includes
             # the ""preload"" directive if you understand the implications.
             #add_header Strict-Transport-Security ""max-age=63072000; includeSubdomains; preload"";
             add_header Strict-Transport-Security ""max-age=63072000; includeSubdomains"";
             add_header X-Frame-Options DENY;
             add_header X-Content-Type-Options nosniff;
             listen 443 ssl default_server;
             http2 on;
             {publicHttpsIpv6Listeners}
             ssl_certificate {linkedCert};
             ssl_certificate_key {linkedKey};
             ssl_dhparam /usr/local/openssl/certs/dhparam.pem;
             ssl_password_file /usr/local/etc/ssl_passwords;
             proxy_busy_buffers_size 512k;
             proxy_buffers 4 512k;
             proxy_buffer_size 256k;

             location /
             {{
                 add_header Cache-Control ""no-store"" always;
                 proxy_pass http://localhost:7050;
                 break;
             }}

             location /applianceupgrade
             {{
                 root /usr/local/www/static;
                 add_header Cache-Control ""no-store"" always;
                 break;
             }}

             location /logbundle
             {{
                 root /usr/local/www/static;
                 add_header Cache-Control ""no-store"" always;
                 break;
             }}   

             location /analyze {{
                 add_header Cache-Control ""no-store"" always;
                 rewrite ^/analyze(.*)$ /insight$1 permanent;
             }}

             location /insight/
             {{
                 add_header Cache-Control ""no-store"" always;
                 rewrite /insight/(.*) /$1  break;
                 proxy_pass http://localhost:3000;
                 # Directives
                 proxy_set_header Host $http_host;
                 proxy_redirect off;
                 proxy_buffering off;
                 proxy_connect_timeout 15s;
                 proxy_read_timeout 320s;
                 keepalive_timeout 320s;
                 send_timeout 320s;
                 {messageBarTextReplacingInsight}
             }}
             location /insight/api/live/ws
             {{
                         add_header Cache-Control ""no-store"" always;
                         rewrite  ^/insight/(.*)  /$1 break;
                         proxy_http_version 1.1;
                         proxy_set_header Upgrade $http_upgrade;
                         proxy_set_header Connection ""Upgrade"";
                         proxy_set_header Host $http_host;
                         proxy_pass http://localhost:3000/;
             }}

        location /phonebook
        {{
            add_header Cache-Control ""no-store"" always;
            proxy_pass http://localhost:7008/phonebook;
            break;
        }}

        location /datacollector
        {{
            add_header Cache-Control ""no-store"" always;
            rewrite /datacollector/(.*) /$1 break;
            proxy_pass http://localhost:5009;
            break;
        }}

        location /endpointlogistics
        {{
            add_header Cache-Control ""no-store"" always;
            rewrite /endpointlogistics/(.*) /$1 break;
            proxy_pass http://localhost:7008;
            break;
        }}

        location /event
        {{
            add_header Cache-Control ""no-store"" always;
            rewrite /event/(.*) /$1 break;
            proxy_pass http://localhost:5009/events/ciscoendpoints;
            break;
        }}

        location /profiler
        {{
            add_header Cache-Control ""no-store"" always;
            proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for; # To forward the original client's IP address
            proxy_set_header X-Forwarded-Proto $scheme;                  # to forward the original protocol (HTTP or HTTPS)
            proxy_pass http://localhost:60000;
            break;
        }}

        location /rejectunbooking
        {{
            add_header Cache-Control ""no-store"" always;
            proxy_pass http://localhost:60000;
            break;
        }}

        location /EWS
        {{
            add_header Cache-Control ""no-store"" always;
            proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for; # To forward the original client's IP address
            proxy_set_header X-Forwarded-Proto $scheme;                  # to forward the original protocol (HTTP or HTTPS)
            proxy_pass http://localhost:60000;
            break;
        }}

        location /gw/
        {{
            add_header Cache-Control ""no-store"" always;
            rewrite /gw/(.*) /api/gw/$1 break;
            proxy_pass http://localhost:4007;
            break;
        }}


        location /control/
        {{
            add_header Cache-Control ""no-store"" always;
            {basicAuthForControl}
            rewrite /control/(.*) /$1 break;
            proxy_pass http://localhost:5005;
            proxy_pass_request_headers on;
            {messageBarTextReplacingControl}
        }}

        {configV2MigrationLocationConfig}

        location /configv2/
        {{
          proxy_pass http://localhost:5002;

          # WebSocket support
          proxy_http_version 1.1;
          proxy_set_header Upgrade $http_upgrade;
          proxy_set_header Connection ""Upgrade"";

          # Timeout settings for WebSocket
          proxy_read_timeout 3600s;
          proxy_send_timeout 3600s;

          proxy_set_header   Host $host;
          proxy_cache_bypass $http_upgrade;
          proxy_set_header   X-Forwarded-For $proxy_add_x_forwarded_for;
          proxy_set_header   X-Forwarded-Proto $scheme;
        }}

        {legacyConfigLocationConfig}

        location /Backup
        {{
            alias /var/db/mongodb/backups/download;
            add_header Cache-Control ""no-store"" always;
            auth_basic ""Administrator Login"";
            auth_basic_user_file /usr/local/etc/download_htpasswd;
            autoindex on;
        }}

        location /Status
        {{
            root /usr/local/www/helheimweb;
            add_header Cache-Control ""no-store"" always;
        }}

        location /http-bind
        {{
            add_header Cache-Control ""no-store"" always;
            proxy_pass http://localhost:7070/http-bind;
            # Directives
            proxy_set_header Host $http_host;
            proxy_redirect off;
            proxy_buffering off;
            proxy_connect_timeout 15s;
            proxy_read_timeout 320s;
            keepalive_timeout 320s;
            send_timeout 320s;
        }}

        # grafana-report, pdf writer
        location /api/v5/report/
        {{
            add_header Cache-Control ""no-store"" always;
            set $args $args&apitoken={grafanaApiToken};
            proxy_pass http://localhost:8686;
            # Directives
            proxy_set_header Host $http_host;
            proxy_redirect off;
            proxy_buffering off;
            proxy_connect_timeout 15s;
            proxy_read_timeout 320s;
            keepalive_timeout 320s;
            send_timeout 320s;
        }}

        location /gwam/
        {{
            add_header Cache-Control ""no-store"" always;
            rewrite /gwam/(.*) /$1 break;
            proxy_pass http://localhost:5050;
            proxy_pass_request_headers on;
        }}
        location /keycloak
        {{
            add_header Cache-Control ""no-store"" always;
            add_header X-Frame-Options SAMEORIGIN;                 # Needs to be set to render login page.
            proxy_set_header X-Forwarded-For $proxy_protocol_addr; # To forward the original client's IP address
            proxy_set_header X-Forwarded-Proto $scheme;            # to forward the  original protocol (HTTP or HTTPS)
            proxy_set_header Host $host;                           # to forward the original host requested by the client
            proxy_pass http://localhost:5080;                      # The port keycloak is mapped to on the appliance. Exposed on /keycloak/
          }}

        location /upgrades
        {{
            alias /var/db/last-upgrade;
            add_header Cache-Control ""no-store"" always;
        }}

        location /gatewayprovisioning/
        {{
            add_header Cache-Control ""no-store"" always;
            rewrite /gatewayprovisioning/(.*) /$1 break;
            proxy_pass http://localhost:6006;
            proxy_pass_request_headers on;
        }}
    }}

}}";
        }

        /// <summary>
        /// Example: port "443" with useSsl true returns "listen [::]:443 ssl default_server;", and
        /// port "42006" with false returns "listen [::]:42006 default_server;".
        /// </summary>
        private static string GetIPv6ListenerConfig(string port, bool useSsl)
        {
            // Checked on each call, so the OS is queried three times for every generated config.
            if (!NetworkHelper.IsIPv6SupportedByOS())
            {
                return string.Empty;
            }

            if (useSsl)
            {
                return $"listen [::]:{port} ssl default_server;";
            }

            return $"listen [::]:{port} default_server;";
        }
    }
}
