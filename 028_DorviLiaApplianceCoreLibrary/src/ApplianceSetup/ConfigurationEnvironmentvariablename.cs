/*
 * Holds the string keys for configuration settings: there is no logic, only values that other code
 * passes to lookups. Most members are const, so their text is compiled into callers. A few are
 * static fields, which are read at run time and can be reassigned. Nearly every value repeats its
 * identifier exactly. The host-address group is the exception, so the identifier cannot be taken
 * as the lookup text there.
 */
namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    /// <summary>
    /// Code refers to these members instead of repeating the literal text, so changing a value
    /// changes what is looked up wherever that member is used.
    /// </summary>
    public static class ConfigurationEnvironmentvariablename
    {
        public const string CONTAINER_MODE = "CONTAINER_MODE";
        public const string BUBBAPROXY_ENABLE = "BUBBAPROXY_ENABLE";
        public const string OPENSIPS_HEP_IP = "OPENSIPS_HEP_IP";
        public const string OPENSIPS_HEP_PORT = "OPENSIPS_HEP_PORT";

        /// <summary>
        /// Rate-limit and listen-port keys. The members hold only names, so any conversion to
        /// numbers happens where the values are read.
        /// </summary>
        public const string RATE_LIMIT_SIP_INVITES_PR_SECOND = "RATE_LIMIT_SIP_INVITES_PR_SECOND";
        public const string RATE_LIMIT_PAPI_IPADDRESS_SECOND = "RATE_LIMIT_PAPI_IPADDRESS_SECOND";
        public const string PAPI_LISTEN_PORT = "PAPI_LISTEN_PORT";
        public const string RATE_LIMIT_ROOT_PATH_PR_SECOND = "RATE_LIMIT_ROOT_PATH_PR_SECOND";
        public const string RATE_LIMIT_GATEWAY_LAUNCHER_PR_SECOND = "RATE_LIMIT_GATEWAY_LAUNCHER_PR_SECOND";

        public const string OPENSIPS_S_MEMORY = "OPENSIPS_S_MEMORY";
        public const string OPENSIPS_P_MEMORY = "OPENSIPS_P_MEMORY";
        public const string USE_SIP_TLS = "USE_SIP_TLS";
        public const string OPENSIPS_AUTO_SCALING_SCALE_UP_TO = "OPENSIPS_AUTO_SCALING_SCALE_UP_TO";
        public const string OPENSIPS_TCP_WORKERS = "OPENSIPS_TCP_WORKERS";

        public const string SIP_TLS_VERIFY_MEDIANODE = "SIP_TLS_VERIFY_MEDIANODE";
        public const string OVERRIDE_SIP_CONTACT_HEADER = "OVERRIDE_SIP_CONTACT_HEADER";

        public const string FQDN = "FQDN";
        public const string HOSTNAME = "HOSTNAME";

        /// <summary>
        /// Identifier and value differ in this group: HOST_IPv4 stands for NIC_INTERNAL_IPv4,
        /// HOST_IP for NIC_IP, EXTERNAL_IPv4 for NIC_EXTERNAL_IPv4 and NAT_ADDRESS for
        /// NIC_EXTERNAL_NAT_IPv4. A search for the setting name will not find the identifier.
        /// </summary>
        public const string HOST_IPv4 = "NIC_INTERNAL_IPv4";
        public const string HOST_IP = "NIC_IP";
        public const string EXTERNAL_IPv4 = "NIC_EXTERNAL_IPv4";
        public const string NAT_ADDRESS = "NIC_EXTERNAL_NAT_IPv4";

        public const string SIP_DOMAIN = "SIP_DOMAIN";
        public const string CUSTOM_BANNER_TEXT = "CUSTOM_BANNER_TEXT";
        /// <summary>
        /// Keys ending in APIKEY, PASSWORD, SECRET or ACCESS_KEY hold only the name of the setting.
        /// The secret itself lives wherever the key is resolved.
        /// </summary>
        public const string VELDELOR_APIKEY = "VELDELOR_APIKEY";
        public const string DISABLE_OBFUSCATE_MACRO = "DISABLE_OBFUSCATE_MACRO";

        public const string SYNERGY_HOME = "SYNERGY_HOME";
        public const string GATEWAY_SHARED_DIR = "GATEWAY_SHARED_DIR";
        public const string GET_GATEWAY_HEARTBEAT_INTERVAL_SECONDS = "GET_GATEWAY_HEARTBEAT_INTERVAL_SECONDS";
        public const string GET_GATEWAY_STALE_TIMEOUT_SECONDS = "GET_GATEWAY_STALE_TIMEOUT_SECONDS";
        public const string MAX_CALLS = "MAX_CALLS";
        public const string GATEWAY_CPU_CAP = "GATEWAY_CPU_CAP";
        public const string DUAL_SCREEN_WEIGHT = "DUAL_SCREEN_WEIGHT";
        public const string AUDIO_CODEC_BLACKLIST = "AUDIO_CODEC_BLACKLIST";
        public const string REGISTRY = "REGISTRY";
        public const string GATEWAY_VERSION = "GATEWAY_VERSION";
        public const string AZ_BLOB_STORAGE_ACCESS_KEY = "AZ_BLOB_STORAGE_ACCESS_KEY";
        public const string SERVER_ZONE = "SERVER_ZONE";
        public const string CHROME_TIMEZONE = "CHROME_TIMEZONE";
        public const string SERVER_ZONE_SEQUENCE = "SERVER_ZONE_SEQUENCE";

        public const string MEDIAHOST_SELECTION_TYPE = "MEDIAHOST_SELECTION_TYPE";
        public const string MONITORED_TENANTS = "MONITORED_TENANTS";
        
        public const string GET_GATEWAY_TIMEOUT_SECONDS = "GET_GATEWAY_TIMEOUT_SECONDS";
        public const string USE_CPU_POOL = "USE_CPU_POOL";
        public const string CPU_CORE_PER_CALL = "CPU_CORE_PER_CALL";
        public const string CPU_CORE_EXTRA_PER_CALL_PRESENTATION = "CPU_CORE_EXTRA_PER_CALL_PRESENTATION";
        public const string THREAD_POOL = "THREAD_POOL";
        public const string ALLOW_CALLS_BETWEEN_POOLS = "ALLOW_CALLS_BETWEEN_POOLS";
        
        /// <summary>
        /// Seven keys share one prefix: hosts, user, password, vhost, port and two TLS keys. They
        /// are meant to be read together as one connection's settings.
        /// </summary>
        public const string RABBITMQ_HOSTS = "RABBITMQ_HOSTS";
        public const string RABBITMQ_USER = "RABBITMQ_USER";
        public const string RABBITMQ_PASSWORD = "RABBITMQ_PASSWORD";
        public const string RABBITMQ_VHOST = "RABBITMQ_VHOST";
        public const string RABBITMQ_PORT = "RABBITMQ_PORT";
        public const string RABBITMQ_TLS = "RABBITMQ_TLS";
        public const string RABBITMQ_TLS_VERIFY = "RABBITMQ_TLS_VERIFY";

        public const string STIG_MODE_ENABLED = "STIG_MODE_ENABLED";
        public const string PREFIX_LOGLINES_WITH_TIMESTAMP = "PREFIX_LOGLINES_WITH_TIMESTAMP";
        public const string START_IN_DEBUG_MODE = "START_IN_DEBUG_MODE";

        /// <summary>
        /// A static field, not const. Its value is read at run time, can be reassigned, and cannot
        /// be used as a switch case label or an attribute argument.
        /// </summary>
        public static string LICENSE_MACHINEID = "LICENSE_MACHINEID";

        public const string DATABASE_BOOTSTRAP_FROM_ENVIRONMENT = "DATABASE_BOOTSTRAP_FROM_ENVIRONMENT";
        public const string CERTIFICATE_REVOCATION_CHECK = "CERTIFICATE_REVOCATION_CHECK";

        public const string AZURE_AD_CLIENT_ID = "AZURE_AD_CLIENT_ID";
        public const string AZURE_AD_CLIENT_SECRET = "AZURE_AD_CLIENT_SECRET";

        public const string LISTEN_ANY_IP = "LISTEN_ANY_IP";
        public const string GO_CLOUD_ENVIRONMENT = "GO_CLOUD_ENVIRONMENT";
        public const string QUICK_CONNECT_ADDRESS = "QUICK_CONNECT_ADDRESS";
        public const string PARTNER_PORTAL_ADDRESS = "PARTNER_PORTAL_ADDRESS";
        public const string PARTNER_PORTAL_PORT = "PARTNER_PORTAL_PORT";
        public const string MAX_CONTRACT_DAYS = "MAX_CONTRACT_DAYS";
        public const string GATEWAY_CLOUD_ID_OVERRIDE = "GATEWAY_CLOUD_ID_OVERRIDE";
        /// <summary>
        /// Also a static field, with the same consequences as LICENSE_MACHINEID.
        /// </summary>
        public static string QUICK_CONNECT_AUTHORIZED_DOMAINS = "QUICK_CONNECT_AUTHORIZED_DOMAINS";
        public const string SUITE_REGISTRAR_OPTION_KEY_DOMAIN = "SUITE_REGISTRAR_OPTION_KEY_DOMAIN";
        public const string QUICK_CONNECT_URL = "QUICK_CONNECT_URL";

        public const string COMPONENT_TEST = "COMPONENT_TEST";
        public const string SPAPI_IP = "SPAPI_IP";
        public const string SPAPI_PORT = "SPAPI_PORT";
        public const string USE_SQLITE = "USE_SQLITE";

        /// <summary>
        /// These three are static fields as well, unlike the const members around them.
        /// </summary>
        public static string STATIC_TEAMS_MEETING_URL = "STATIC_TEAMS_MEETING_URL";
        public static string STATIC_ZOOM_MEETING_URL = "STATIC_ZOOM_MEETING_URL";
        public static string STATIC_GOOGLEMEETS_MEETING_URL = "STATIC_GOOGLEMEETS_MEETING_URL";

        public const string CLUSTER_ID = "CLUSTER_ID";

        /// <summary>
        /// Keys whose names start with FAKE or USE_FAKE sit alongside production keys. Nothing here
        /// separates them, so the reading code alone decides how they act.
        /// </summary>
        public const string FAKE_AUTH_MODE = "FAKE_AUTH_MODE";
        public const string USE_FAKE_SPAPI = "USE_FAKE_SPAPI";
        public const string SEED_TEST_DATA_ON_STARTUP = "SEED_TEST_DATA_ON_STARTUP";

        /// <summary>
        /// These five keys share a prefix and cover database name, user, password, host and port,
        /// as five separate settings rather than one combined string.
        /// </summary>
        public const string POSTGRES_DB = "POSTGRES_DB";
        public const string POSTGRES_USER = "POSTGRES_USER";
        public const string POSTGRES_PASSWORD = "POSTGRES_PASSWORD";
        public const string POSTGRES_HOST = "POSTGRES_HOST";
        public const string POSTGRES_PORT = "POSTGRES_PORT";

        /// <summary>
        /// Unlike the five keys above, this is a single key for a whole connection string.
        /// </summary>
        public const string LICENSE_DATABASE_CONNECTION_STRING = "LICENSE_DATABASE_CONNECTION_STRING";

        public const string GATEWAYLAUNCHER_USE_THEME_SPLASHSCREEN = "GATEWAYLAUNCHER_USE_THEME_SPLASHSCREEN";
        public const string USE_OLD_CONNECT_MIGRATION_SCRIPTS = "USE_OLD_CONNECT_MIGRATION_SCRIPTS";

        public const string SUITE_URL = "SUITE_URL";
        public const string SUITE_CLOUD = "SUITE_CLOUD";
        public const string SUITE_INSTANCE_ID = "SUITE_INSTANCE_ID";

        /// <summary>
        /// Four QR keys share a prefix: three durations and one auto-show switch. Only the value
        /// text ties them to whatever reads them.
        /// </summary>
        public const string CONTROL_PAGE_QR_DEFAULT_DURATION_S = "CONTROL_PAGE_QR_DEFAULT_DURATION_S";
        public const string CONTROL_PAGE_QR_EXTENDED_DURATION_S = "CONTROL_PAGE_QR_EXTENDED_DURATION_S";
        public const string CONTROL_PAGE_QR_POST_SCAN_DURATION_S = "CONTROL_PAGE_QR_POST_SCAN_DURATION_S";
        public const string CONTROL_PAGE_QR_AUTO_SHOW = "CONTROL_PAGE_QR_AUTO_SHOW";
        public const string USE_FAKE_CONFIG_MANAGER = "USE_FAKE_CONFIG_MANAGER";
        public const string USE_FAKE_CONFIG_MANAGER_ALWAYS_FAILING = "USE_FAKE_CONFIG_MANAGER_ALWAYS_FAILING";
        public const string USE_FAKE_CONNECTION_TEST = "USE_FAKE_CONNECTION_TEST";

        public const string WEBEX_CLIENT_ID = "WEBEX_CLIENT_ID";
        public const string WEBEX_CLIENT_SECRET = "WEBEX_CLIENT_SECRET";
        public const string VIEW_DEV_CONTENT = "VIEW_DEV_CONTENT";

        public const string DEVMODE_TENANTID = "DEVMODE_TENANTID";
        public const string DEVMODE_TENANT_CLIENT_SECRET = "DEVMODE_TENANT_CLIENT_SECRET";

        public const string DEVMODE_CONNECTAPI_URL = "DEVMODE_CONNECTAPI_URL";

        public const string UNLEASH_URL = "UNLEASH_URL";
        public const string UNLEASH_APIKEY = "UNLEASH_APIKEY";
        public const string GOOGLE_SEARCH_API_KEY = "GOOGLE_SEARCH_API_KEY";
        public const string GOOGLE_SEARCH_ENGINE_ID = "GOOGLE_SEARCH_ENGINE_ID";

        public const string CUSTOMER_EMAIL = "CUSTOMER_EMAIL";
        public const string PAGE_NAVIGATION_TIMEOUT = "PAGE_NAVIGATION_TIMEOUT";
        public const string PAGE_WAIT_OPTION = "PAGE_WAIT_OPTION";
        public const string SECOND_SCREEN_LOBBY_TIMEOUT_MS = "SECOND_SCREEN_LOBBY_TIMEOUT_MS";

        //Zoom
        public const string USE_ZOOM_SDK = "USE_ZOOM_SDK";
        /// <summary>
        /// Two key/secret pairs, the second with a GOV infix, so code picking between them must
        /// read the matching pair.
        /// </summary>
        public const string ZOOM_SDK_KEY = "ZOOM_SDK_KEY";
        public const string ZOOM_SDK_SECRET = "ZOOM_SDK_SECRET";   
        public const string ZOOM_GOV_SDK_KEY = "ZOOM_GOV_SDK_KEY";
        public const string ZOOM_GOV_SDK_SECRET = "ZOOM_GOV_SDK_SECRET";



        /// <summary>
        /// A static field like LICENSE_MACHINEID, so it can be reassigned at run time.
        /// </summary>
        public static string SUPER_ADMINS = "SUPER_ADMINS";        
        public const string OUTPUT_PLATFORM_LOGS = "OUTPUT_PLATFORM_LOGS";
        /// <summary>
        /// To add a setting, add a member whose value is the exact text to look up. Using const
        /// keeps it usable in switch labels and attributes.
        /// </summary>
        public const string RUN_CONFIGV2 = "RUN_CONFIGV2";
    }
}
