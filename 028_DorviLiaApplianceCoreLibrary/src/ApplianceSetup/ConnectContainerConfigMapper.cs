/*
 * Picks a set of container configuration steps from the CONTAINER_MODE environment variable and
 * runs them in a fixed order. The steps fill bracketed placeholder tokens in template files for
 * opensips, nginx and the nginx RabbitMQ proxy, and write appliance type, roles, network interface
 * and cloud property files. Each template is read whole and passed through a string-to-string Fix
 * or Configure chain of Replace calls. It is written back only when the text changed, so once its
 * placeholders are consumed a later run normally leaves it untouched. A missing or blank template
 * throws, which stops the remaining steps for that mode.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Appliance.Core.Library.Cloud;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;
using DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;
using DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
	public static class ConnectContainerConfigMapper
    {
        /// <summary>
        /// The template paths are absolute and edited in place, so after a successful run each
        /// default file holds the live configuration rather than the template.
        /// </summary>
        private static readonly string _openSipsProxyDefaultConfFilePath = System.IO.Path.Combine("/", "usr", "local", "share", "config_files", "opensips.cfg");
        private static readonly string _nginxConfFilePath = System.IO.Path.Combine("/", "usr", "local", "share", "config_files", "nginx.conf");
        private static readonly string _nginxRabbitMqProxyConfFilePath = System.IO.Path.Combine("/", "usr", "local", "share", "config_files", "nginx_rabbitmq_proxy.conf");
        private static readonly string _opensipsMemoryConfigPath = System.IO.Path.Combine("/", "etc", "sysconfig", "opensips");
        /// <summary>
        /// Unlike the fixed paths above, this path is computed once, when the class is first used,
        /// from FilepathsHelper's config folder.
        /// </summary>
        private static readonly string _networkinterfacesFilePath = System.IO.Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "networkinterfaces.conf");

        /// <summary>
        /// The mode match is an exact, case-sensitive string comparison. An unset variable gives
        /// null, which falls to the default branch and only logs a warning. Within each case the
        /// steps run in the order shown, and an exception from any step skips the ones after it.
        /// </summary>
        public static void RunConfigMapper(DorviLiaOsTypes OSType, Dictionary<string, string> arguments, bool runhelp, ILogger logger)
        {
            var containermode = System.Environment.GetEnvironmentVariable("CONTAINER_MODE");
            logger.JalviviaInformation("Mapping config for container mode: " + containermode);

            switch (containermode)
            {
                case "PROXY":
                    ReadFixAndWriteOpensipsProxyConfFile(logger);
                    WriteOpensipsMemoryConfig(logger);
                    break;

                case "MANAGEMENT_NODE":
                    // The appliance type and roles are written first, so they exist even if the
                    // cloud properties or nginx step later throws.
                    WriteFilesWithAppliancetypeAndRoles(ApplianceTypeEnum.MANAGEMENT_CLOUD);
                    CreateCloudPropertiesFileForManagementNode(logger);
                    ReadFixAndWriteNginxConfFile(logger);
                    break;

                case "MEDIA_NODE":
                    WriteFilesWithAppliancetypeAndRoles(ApplianceTypeEnum.MEDIA_NODE);
                    CreateNetworkInterfacesConfigFile();
                    CreateCloudPropertiesFileForMediaNode(logger);
                    CreateNginxRabbitMqProxyConfig(logger);
                    break;

                default:
                    logger.JalviviaWarning("The given container mode '" + containermode + "' does not require any config mapping.");
                    break;
            }
        }

        /// <summary>
        /// Reads the nginx template, fills placeholders through FixNginxConfig, which checks the OS
        /// for IPv6 support, and writes only on change. It throws if the file is absent or contains
        /// only whitespace.
        /// </summary>
        private static void ReadFixAndWriteNginxConfFile(ILogger logger)
        {
            if (!System.IO.File.Exists(_nginxConfFilePath))
            {
                throw new Exception("Default nginx config file was not found in path " + _nginxConfFilePath);
            }

            var nginxText = System.IO.File.ReadAllText(_nginxConfFilePath);

            if (string.IsNullOrWhiteSpace(nginxText))
            {
                throw new Exception("Default nginx config file '" + _nginxConfFilePath + "' was empty.");
            }

            var fixedContent = FixNginxConfig(nginxText);
            // Comparing with the original text avoids rewriting the file when no placeholder was
            // present, for example on a second run.
            if (fixedContent != nginxText)
            {
                logger.JalviviaInformation("Overwriting nginx config with new content.");
                System.IO.File.WriteAllText(_nginxConfFilePath, fixedContent);
            }
        }

        public static string FixNginxConfig(string nginxConfig)
        {
            // Looks up IPv6 support from the OS and passes it to the overload below; that overload
            // takes the flag directly, so it can be called with a fixed value.
            return FixNginxConfig(nginxConfig, NetworkHelper.IsIPv6SupportedByOS());
        }

        public static string FixNginxConfig(string nginxConfig, bool isIPv6SupportedByOS)
        {
            // Null or whitespace input is returned unchanged, so null in gives null out rather
            // than an exception.
            if (string.IsNullOrWhiteSpace(nginxConfig))
                return nginxConfig;

            const int defaultRateLimitPerSecondPapiIpAddress = 100_000;
            var rateLimitPapiIpAddressPerSecond = defaultRateLimitPerSecondPapiIpAddress;
            var rateLimitPapiIpAddressPerSecondEnv = System.Environment.GetEnvironmentVariable("RATE_LIMIT_PAPI_IPADDRESS_SECOND");
            // A missing, non-numeric, zero or negative value keeps the default of 100000 requests
            // per second.
            if (int.TryParse(rateLimitPapiIpAddressPerSecondEnv, out var rateLimitPapi) && rateLimitPapi > 0)
            {
                rateLimitPapiIpAddressPerSecond = rateLimitPapi;
            }
            // Burst is 20% of the rate, rounded to an integer: 100000 gives 20000, 250 gives 50,
            // and 2 gives 0.4, which rounds to 0, leaving no burst allowance.
            var burstPapi = (int)Math.Round(rateLimitPapiIpAddressPerSecond * 0.2);
            // The DEF placeholder becomes the limit_req_zone definition keyed by client address,
            // and the USG placeholder becomes the limit_req line that uses that zone. The two must
            // both be present in the template for the limit to take effect.
            nginxConfig = nginxConfig.Replace("[RATE_LIMIT_PAPI_DEF]", $"limit_req_zone $binary_remote_addr zone=papi:10m rate={rateLimitPapiIpAddressPerSecond}r/s;");
            nginxConfig = nginxConfig.Replace("[RATE_LIMIT_PAPI_USG]", $"limit_req zone=papi burst={burstPapi} nodelay;");

            const int defaultRateLimitPerSecondRootPath = 100_000;
            var rateLimitRootPathPerSecond = defaultRateLimitPerSecondRootPath;
            // This variable ends in PR_SECOND while the PAPI one ends in SECOND; each is read
            // exactly as spelled. Parsing, fallback and the 20% burst follow the same rules as the
            // PAPI block above.
            var rateLimitRootPathPerSecondEnv = System.Environment.GetEnvironmentVariable("RATE_LIMIT_ROOT_PATH_PR_SECOND");
            if (int.TryParse(rateLimitRootPathPerSecondEnv, out var rateLimitRootPath) && rateLimitRootPath > 0)
            {
                rateLimitRootPathPerSecond = rateLimitRootPath;
            }
            var burstRoot = (int)Math.Round(rateLimitRootPathPerSecond * 0.2);
            nginxConfig = nginxConfig.Replace("[RATE_LIMIT_ROOT_DEF]", $"limit_req_zone $binary_remote_addr zone=root:10m rate={rateLimitRootPathPerSecond}r/s;");
            nginxConfig = nginxConfig.Replace("[RATE_LIMIT_ROOT_USG]", $"limit_req zone=root burst={burstRoot} nodelay;");

            // PAPI_LISTEN_PORT
            const string papiListenPortDefault = "443";
            var papiListenPort = papiListenPortDefault;
            var papiListenPortEnv = System.Environment.GetEnvironmentVariable("PAPI_LISTEN_PORT");
            // Any non-blank value is inserted verbatim, without a numeric or range check, so an
            // invalid port only shows up when nginx loads the file.
            if (!string.IsNullOrWhiteSpace(papiListenPortEnv))
            {
                papiListenPort = papiListenPortEnv;
            }
            nginxConfig = nginxConfig.Replace("[PAPI_LISTEN_PORT]", papiListenPort);

            // Runs after the port substitution and receives the same port string, so the IPv6
            // listener always matches the IPv4 PAPI port.
            nginxConfig = ConfigureIPv6Listener(nginxConfig, papiListenPort, isIPv6SupportedByOS);

            return nginxConfig;
        }

        /// <summary>
        /// Swaps two placeholders for IPv6 listen directives when the OS supports IPv6, and for
        /// empty strings otherwise, so the template needs no separate IPv6-less variant.
        /// </summary>
        private static string ConfigureIPv6Listener(string nginxConfig, string papiListenPort, bool isIPv6SupportedByOS)
        {
            // Add legacy port listener for IPv6 if supported by OS
            const string ipv6LegacyPortListenTemplate = "listen [::]:42009 ssl default_server;";
            var ipv6LegacyPortListenString = isIPv6SupportedByOS
                ? ipv6LegacyPortListenTemplate
                : string.Empty;
            const string legacyPortIPv6ListenPattern = "[LEGACY_PORT_IPV6_LISTEN]";

            // Add PAPI listen port for IPv6 if supported by OS
            var ipv6PapiListenTemplate = "listen [::]:" + papiListenPort + " ssl default_server;";
            var ipv6PapiListenString = isIPv6SupportedByOS
                ? ipv6PapiListenTemplate
                : string.Empty;
            const string ipv6PapiListenPattern = "[IPV6_LISTEN]";

            return nginxConfig
                .Replace(legacyPortIPv6ListenPattern, ipv6LegacyPortListenString)
                .Replace(ipv6PapiListenPattern, ipv6PapiListenString);
        }

        /// <summary>
        /// Writes a JSON array holding exactly one interface entry and overwrites any existing file
        /// unconditionally. A blank NIC_EXTERNAL_NAT_IPv4 becomes an empty NAT string rather than
        /// null.
        /// </summary>
        private static void CreateNetworkInterfacesConfigFile()
        {
            var natip = System.Environment.GetEnvironmentVariable("NIC_EXTERNAL_NAT_IPv4");
            if (string.IsNullOrWhiteSpace(natip))
            {
                natip = string.Empty;
            }

            var nicdata = new NetworkinterfaceConfig()
            {
                FQDN = "InContainerHost",
                Nat = natip,
            };

            var networkinterfacesObj = new List<NetworkinterfaceConfig>() { nicdata };
            System.IO.File.WriteAllText(_networkinterfacesFilePath, JsonConvert.SerializeObject(networkinterfacesObj));
        }

        /// <summary>
        /// Obtains a cloud properties handler, sets max calls, optionally the blob storage key and
        /// platform, and the public IP, then saves once at the end. Any exception before FileSave
        /// leaves the file unsaved.
        /// </summary>
        private static void CreateCloudPropertiesFileForMediaNode(ILogger logger)
        {
            var propertiesFileHandler = CloudpropertiesFilehandler.GetReadwriteHandler_createEmptyFileIfNotExists();

            // MAX_CALLS
            var maxCallsEnv = System.Environment.GetEnvironmentVariable("MAX_CALLS");
            // MAX_CALLS is mandatory for media nodes. A blank value throws here, and a non-numeric
            // or out-of-range value makes Convert.ToInt32 throw. Zero and negative values are
            // accepted as given.
            if (string.IsNullOrWhiteSpace(maxCallsEnv))
            {
                throw new Exception("The environment variable MAX_CALLS was empty");
            }

            propertiesFileHandler.AZ_MACHINE_PROFILE_MAX_CALLS = Convert.ToInt32(maxCallsEnv);

            // AZ_BLOB_STORAGE_ACCESS_KEY
            var azBlobStorageAccessKey = System.Environment.GetEnvironmentVariable("AZ_BLOB_STORAGE_ACCESS_KEY");
            // The platform is set to AZURE only together with the access key; without the key
            // PLATFORM keeps whatever value the handler already held.
            if (!string.IsNullOrWhiteSpace(azBlobStorageAccessKey))
            {
                propertiesFileHandler.AZ_BLOB_STORAGE_ACCESS_KEY = azBlobStorageAccessKey;
                propertiesFileHandler.PLATFORM = CloudPlatformsEnum.AZURE;
            }
            else
            {
                logger.JalviviaInformation("No Azure blob storage access key provided. Will not be able to store call logs in Azure.");
            }

            var publicIp = System.Environment.GetEnvironmentVariable("NIC_EXTERNAL_NAT_IPv4");
            if (string.IsNullOrWhiteSpace(publicIp))
            {
                publicIp = string.Empty;
            }

            // An unset NAT address writes an empty PUBLIC_IP, replacing any previous value in the
            // handler.
            propertiesFileHandler.PUBLIC_IP = publicIp;

            propertiesFileHandler.FileSave(false);
        }

        /// <summary>
        /// Without SIP_DOMAIN the method returns before saving, so PUBLIC_IP is not written either.
        /// Because it only warns, the caller still goes on to the nginx step.
        /// </summary>
        private static void CreateCloudPropertiesFileForManagementNode(ILogger logger)
        {
            var propertiesFileHandler = CloudpropertiesFilehandler.GetReadwriteHandler_createEmptyFileIfNotExists();
            var sipDomain = System.Environment.GetEnvironmentVariable("SIP_DOMAIN");
            if (string.IsNullOrWhiteSpace(sipDomain))
            {
                logger.JalviviaWarning("No sip domain provided. Provisioning (PAPI) will not work without specifying a sip domain.");
                return;
            }

            var publicIp = System.Environment.GetEnvironmentVariable("NIC_EXTERNAL_NAT_IPv4");
            if (string.IsNullOrWhiteSpace(publicIp))
            {
                publicIp = string.Empty;
            }

            propertiesFileHandler.PUBLIC_IP = publicIp;
            propertiesFileHandler.SIP_DOMAIN = sipDomain;

            propertiesFileHandler.FileSave(false);
        }

        /// <summary>
        /// The roles written are those AppliancetypeMapper derives from the same type, keeping the
        /// two files consistent with each other.
        /// </summary>
        private static void WriteFilesWithAppliancetypeAndRoles(ApplianceTypeEnum appliancetype)
        {
            var appliancetypeFilehandler = new AppliancetypeFilehandler();
            appliancetypeFilehandler.Write(appliancetype);

            var roles = AppliancetypeMapper.Appliancetype_2_roles(appliancetype);
            AppliancerolesFilehandler.Write(roles);
        }

        /// <summary>
        /// Fills the S_MEMORY and P_MEMORY placeholders in the opensips sysconfig file, defaulting
        /// to 512 and 32 when the variables are blank. The values are inserted as strings without
        /// validation, and the file is written only when something changed.
        /// </summary>
        private static void WriteOpensipsMemoryConfig(ILogger logger)
        {
            if (!System.IO.File.Exists(_opensipsMemoryConfigPath))
            {
                throw new Exception("Opensips memory config file was not found in path " + _opensipsMemoryConfigPath);
            }

            var sMemory = System.Environment.GetEnvironmentVariable("OPENSIPS_S_MEMORY");
            if (string.IsNullOrWhiteSpace(sMemory))
            {
                sMemory = "512";
            }

            var pMemory = System.Environment.GetEnvironmentVariable("OPENSIPS_P_MEMORY");
            if (string.IsNullOrWhiteSpace(pMemory))
            {
                pMemory = "32";
            }

            var opensipsMemoryText = System.IO.File.ReadAllText(_opensipsMemoryConfigPath);
            var newOpensipsMemoryText = opensipsMemoryText
                .Replace("[S_MEMORY]", sMemory)
                .Replace("[P_MEMORY]", pMemory);

            if (newOpensipsMemoryText != opensipsMemoryText)
            {
                logger.JalviviaInformation("Overwriting opensips memory config with new content.");
                System.IO.File.WriteAllText(_opensipsMemoryConfigPath, newOpensipsMemoryText);
            }
        }

        /// <summary>
        /// Proxy-mode counterpart of the nginx step: it requires a non-blank template, runs
        /// FixOpensipsConfig, and rewrites the file only when the text changed.
        /// </summary>
        private static void ReadFixAndWriteOpensipsProxyConfFile(ILogger logger)
        {
            if (!System.IO.File.Exists(_openSipsProxyDefaultConfFilePath))
            {
                throw new Exception("Default opensips conf file was not found in path " + _openSipsProxyDefaultConfFilePath);
            }

            var opensipsText = System.IO.File.ReadAllText(_openSipsProxyDefaultConfFilePath);

            if (string.IsNullOrWhiteSpace(opensipsText))
            {
                throw new Exception("Default opensips conf file '" + _openSipsProxyDefaultConfFilePath + "' was empty.");
            }

            var fixedFileContent = FixOpensipsConfig(opensipsText);
            if (fixedFileContent != opensipsText)
            {
                logger.JalviviaInformation("Overwriting default opensips config with new content.");
                System.IO.File.WriteAllText(_openSipsProxyDefaultConfFilePath, fixedFileContent);
            }
        }

        /// <summary>
        /// Applies the placeholder steps in sequence, each consuming only its own tokens. Host
        /// address, HEP, advertised address, certificate paths, SIP invite rate, TCP workers,
        /// transport and TLS verification are all taken from the environment or the network at call
        /// time, so the same input can produce different output on different hosts.
        /// </summary>
        public static string FixOpensipsConfig(string configtext)
        {
            if (string.IsNullOrWhiteSpace(configtext))
                return configtext;

            // The host address is passed through NetworkHelper.WrapIPv6Address before insertion,
            // as the advertised-address and HEP steps also do for the address values they take
            // from the host or from OPENSIPS_HEP_IP.
            var hostIpAddress = NetworkHelper.WrapIPv6Address(NetworkHelper.GetMyIpAddress());

            var newContent = configtext.Replace("[HOST_IP_ADDRESS]", hostIpAddress);

            newContent = ConfigureHepServer(newContent);

            newContent = ConfigureAdvertisedAddress(newContent);

            newContent = ConfigureCertificates(newContent);

            newContent = ConfigureRateLimitingOpsenSips(newContent);

            newContent = ConfigureTcpWorkersAutoScaling(newContent);

            newContent = ConfigureSipTls(newContent);

            newContent = ConfigureSipTlsVerify(newContent);

            return newContent;
        }

        /// <summary>
        /// Each value keeps its default, 16 for the scale-up limit and 6 for TCP workers, unless
        /// its variable parses as a positive integer. The same result variable is reused for both
        /// parses.
        /// </summary>
        private static string ConfigureTcpWorkersAutoScaling(string proxyConfig)
        {
            var defaultOpensipsAutoScalingScaleUpTo = 16;
            var opensipsAutoScalingScaleUpTo = System.Environment.GetEnvironmentVariable("OPENSIPS_AUTO_SCALING_SCALE_UP_TO");
            if (int.TryParse(opensipsAutoScalingScaleUpTo, out var result))
            {
                if (result > 0)
                {
                    defaultOpensipsAutoScalingScaleUpTo = result;
                }
            }

            var defaultOpensipsTcpWorkers = 6;
            var opensipsTcpWorkers = System.Environment.GetEnvironmentVariable("OPENSIPS_TCP_WORKERS");
            if (int.TryParse(opensipsTcpWorkers, out result))
            {
                if (result > 0)
                {
                    defaultOpensipsTcpWorkers = result;
                }
            }
            const string autoScalingScaleUpToPattern = "[OPENSIPS_AUTO_SCALING_SCALE_UP_TO]";
            const string tcpWorkersPattern = "[OPENSIPS_TCP_WORKERS]";

            var tmpProxyConfig = proxyConfig
                .Replace(autoScalingScaleUpToPattern, defaultOpensipsAutoScalingScaleUpTo.ToString())
                .Replace(tcpWorkersPattern, defaultOpensipsTcpWorkers.ToString());

            return tmpProxyConfig;
        }

        private static string ConfigureSipTls(string proxyConfig)
        {
            var sipTransport = "tcp"; // default
            // EnvironmentVariable.GetBool is given false as the fallback, so the transport stays
            // tcp unless USE_SIP_TLS reads as true.
            var tlsEnabled = EnvironmentVariable.GetBool("USE_SIP_TLS", false);
            if (tlsEnabled)
            {
                sipTransport = "tls";
            }
            return proxyConfig
                .Replace("[SIP_TRANSPORT]", sipTransport);
        }

        private static string ConfigureSipTlsVerify(string proxyConfig)
        {
            var sipTlsverify = "0"; // default
            // The flag maps to the strings "1" or "0", which replace the placeholder as text.
            var sipTlsVerifyMediaNode = EnvironmentVariable.GetBool("SIP_TLS_VERIFY_MEDIANODE", false);
            if (sipTlsVerifyMediaNode)
            {
                sipTlsverify = "1";
            }
            return proxyConfig
                .Replace("[SIP_TLS_VERIFY_MEDIANODE]", sipTlsverify);
        }

        private static string ConfigureRateLimitingOpsenSips(string proxyConfig)
        {
            var defaultRateLimitSipInvitesPerSecond = 1000;
            var rateLimitSipInvitePerSecond = System.Environment.GetEnvironmentVariable("RATE_LIMIT_SIP_INVITES_PR_SECOND");

            // A non-numeric, zero or negative value keeps the default of 1000 invites per second.
            if (int.TryParse(rateLimitSipInvitePerSecond, out var result))
            {
                if (result > 0)
                {
                    defaultRateLimitSipInvitesPerSecond = result;
                }
            }
            const string ratelimitPattern = "[RATE_LIMIT_SIP_INVITES_PR_SECOND]";

            // The null-conditional returns null for null input instead of throwing, though
            // FixOpensipsConfig never passes null here.
            return proxyConfig?.Replace(ratelimitPattern, defaultRateLimitSipInvitesPerSecond.ToString());
        }

        /// <summary>
        /// When OPENSIPS_HEP_IP is set, the address, port and capture ID placeholders are filled
        /// and the ENABLE_SIP_TRACE marker is removed, leaving its lines active. When it is unset,
        /// the marker becomes "#", commenting out the trace lines; the other HEP placeholders are
        /// then left in the text as they were.
        /// </summary>
        private static string ConfigureHepServer(string proxyConfig)
        {
            var hepip = System.Environment.GetEnvironmentVariable("OPENSIPS_HEP_IP");
            if (!string.IsNullOrWhiteSpace(hepip))
            {
                var hepIpAddress = System.Environment.GetEnvironmentVariable("OPENSIPS_HEP_IP") ?? "";
                var hepPort = System.Environment.GetEnvironmentVariable("OPENSIPS_HEP_PORT");
                if (string.IsNullOrWhiteSpace(hepPort))
                {
                    // The port defaults to 9061 when OPENSIPS_HEP_PORT is blank.
                    hepPort = "9061";
                }
                var random = new System.Random();
                // Random.Next excludes its upper bound, so the ID lies between 1 and 65534. A new
                // ID is drawn on every call, but once written the placeholder is gone, so later
                // runs keep the first ID.
                var hepCaptureId = random.Next(1, 65535);
                proxyConfig = proxyConfig
                    .Replace("[OPENSIPS_HEP_IP]", NetworkHelper.WrapIPv6Address(hepIpAddress))
                    .Replace("[OPENSIPS_HEP_PORT]", hepPort)
                    .Replace("[HEP_CAPTURE_ID]", hepCaptureId.ToString())
                    .Replace("[ENABLE_SIP_TRACE]", string.Empty);
            }
            else
            {
                proxyConfig = proxyConfig.Replace("[ENABLE_SIP_TRACE]", "#");
            }

            return proxyConfig;
        }

        /// <summary>
        /// Priority for the advertised address is the FQDN variable, then NIC_EXTERNAL_NAT_IPv4,
        /// then the host's own address. Only the host-address fallback goes through
        /// WrapIPv6Address; the two variable values are inserted exactly as set.
        /// </summary>
        private static string ConfigureAdvertisedAddress(string proxyConfig)
        {
            var ipaddress = NetworkHelper.WrapIPv6Address(NetworkHelper.GetMyIpAddress());
            var add_alias = System.Environment.GetEnvironmentVariable("FQDN");
            var nat_interface = System.Environment.GetEnvironmentVariable("NIC_EXTERNAL_NAT_IPv4");
            if (!string.IsNullOrWhiteSpace(add_alias))
            {
                ipaddress = add_alias;
            }
            else if (!string.IsNullOrWhiteSpace(nat_interface))
            {
                ipaddress = nat_interface;
            }

            return proxyConfig.Replace("[FQDN/EXTERNAL_IP/INTERNAL_IP]", ipaddress);
        }

        /// <summary>
        /// Builds the cert, key and DH parameter paths from BubbaProxyConfHelper's certificate
        /// directory. Only paths are inserted; whether the files exist is not checked here.
        /// </summary>
        private static string ConfigureCertificates(string proxyConfig)
        {
            const string certPemFileName = "cert.pem";
            const string keyPemFileName = "key.pem";
            const string dhParamPemFileName = "dhparam.pem";
            var certPemPath = Path.Combine(BubbaProxyConfHelper.GetCertificateDirectoryPath(), certPemFileName);
            var keyPemPath = Path.Combine(BubbaProxyConfHelper.GetCertificateDirectoryPath(), keyPemFileName);
            var dhParamPath = Path.Combine(BubbaProxyConfHelper.GetCertificateDirectoryPath(), dhParamPemFileName);
            proxyConfig = proxyConfig.Replace("[CERT_PEM]", certPemPath)
                .Replace("[KEY_PEM]", keyPemPath)
                .Replace("[DHPARAM_PEM]", dhParamPath);
            return proxyConfig;
        }

        /// <summary>
        /// Same read, fix and conditional-write pattern as the other templates, with RabbitMQ
        /// hosts, port and TLS verification taken from RabbitMqCredentialsHelper's
        /// environment-based credentials.
        /// </summary>
        private static void CreateNginxRabbitMqProxyConfig(ILogger logger)
        {
            if (!System.IO.File.Exists(_nginxRabbitMqProxyConfFilePath))
            {
                throw new Exception("Default Nginx RabbitMQ proxy conf file was not found in path " + _nginxRabbitMqProxyConfFilePath);
            }

            var nginRabbitMqProxyConfText = System.IO.File.ReadAllText(_nginxRabbitMqProxyConfFilePath);

            if (string.IsNullOrWhiteSpace(nginRabbitMqProxyConfText))
            {
                throw new Exception("Default Nginx RabbitMQ proxy conf file '" + _nginxRabbitMqProxyConfFilePath + "' was empty.");
            }

            var rabbitMqCredentials = RabbitMqCredentialsHelper.GetRabbitMqCredentialsFromEnvironmentVariables();
            var fixedFileContent = FixNginxRabbitMqProxyConfig(nginRabbitMqProxyConfText, rabbitMqCredentials);
            if (fixedFileContent != nginRabbitMqProxyConfText)
            {
                logger.JalviviaInformation("Overwriting default Nginx RabbitMQ proxy config with new content.");
                System.IO.File.WriteAllText(_nginxRabbitMqProxyConfFilePath, fixedFileContent);
            }
        }

        /// <summary>
        /// Expects non-null text and at least one host, because the first host is indexed directly
        /// for the HOSTNAME placeholder.
        /// </summary>
        public static string FixNginxRabbitMqProxyConfig(string defaultConfig, RabbitMqCredentials rabbitMqCredentials)
        {
            var rabbitMqServers = string.Empty;
            foreach (var rabbitMqHost in rabbitMqCredentials.RabbitMqHosts)
            {
                // Each host gets its own line with the shared port: hosts a and b with port 5671
                // give "server a:5671;" and "server b:5671;", each followed by a newline.
                rabbitMqServers += ($"server {rabbitMqHost}:{rabbitMqCredentials.RabbitMqPort};") + Environment.NewLine;
            }
            defaultConfig = defaultConfig.Replace("[RABBITMQ_SERVERS]", rabbitMqServers);
            defaultConfig = defaultConfig.Replace("[HOSTNAME]", rabbitMqCredentials.RabbitMqHosts[0]);
            // The boolean maps to nginx's on or off keyword for the TLS_VERIFY placeholder.
            if (rabbitMqCredentials.RabbitMqTlsVerify)
            {
                defaultConfig = defaultConfig.Replace("[TLS_VERIFY]", "on");
            }
            else
            {
                defaultConfig = defaultConfig.Replace("[TLS_VERIFY]", "off");
            }
            return defaultConfig;
        }
    }
}
