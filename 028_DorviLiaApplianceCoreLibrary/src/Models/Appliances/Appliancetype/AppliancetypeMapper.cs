/*
 * Translates appliance types into role sets and answers yes or no questions about a type. The
 * default list for a type passes through the dependency expansion, so WEBSERVER is appended there
 * instead of being listed here. Strings parse to types case-insensitively, and a second variant
 * logs the failure and returns a fallback instead of throwing.
 */
using DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles;
using DorviLia.Core.Library.Log.ModernLog;
using System;

namespace DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype
{
    public static class AppliancetypeMapper
    {
        public static List<ApplianceroleEnum> Appliancetype_2_roles(
            ApplianceTypeEnum appliancetype)
        {
            // Example: MANAGEMENT_SUITE lists seven roles, and both CONFIG and ENTERPRISE map to
            // WEBSERVER in the dependency table, which adds WEBSERVER only once, giving eight
            // roles.
            return ApplianceroleDependencyHierarchy.AddDependantroles(GetDefaultRolesForAppliancetype(appliancetype));
        }


        /// <summary>
        /// This defines the default setup for each appliancetype... minimal roles, full installation.
        /// </summary>
        private static List<ApplianceroleEnum> GetDefaultRolesForAppliancetype(ApplianceTypeEnum appliancetype)
        {
            switch (appliancetype)
            {
                /// ------------------------------
                case ApplianceTypeEnum.INACTIVE:
                    // After expansion INACTIVE also gets WEBSERVER, because CONFIG depends on it.
                    return
                    [
                        ApplianceroleEnum.BASE,
                        ApplianceroleEnum.CONFIG
                    ];
                /// ------------------------------
                case ApplianceTypeEnum.MANAGEMENT:
                    // CONFIG brings in WEBSERVER, so MANAGEMENT ends with five roles.
                    return
                    [
                        ApplianceroleEnum.BASE,
                        ApplianceroleEnum.CONFIG,
                        ApplianceroleEnum.DATABASE_MASTER,
                        ApplianceroleEnum.KEYCLOAK_SERVER,
                    ];
                /// ------------------------------
                case ApplianceTypeEnum.MANAGEMENT_SUITE:
                    return
                    [
                        ApplianceroleEnum.BASE,
                        ApplianceroleEnum.CONFIG,
                        ApplianceroleEnum.DATABASE_MASTER,
                        ApplianceroleEnum.ENTERPRISE,
                        /// WEBSERVER ADDED IN EARLIER STEP
                        ApplianceroleEnum.KEYCLOAK_SERVER,
                        ApplianceroleEnum.LOBBY_AUTO_ADMIT,
                        ApplianceroleEnum.CONTROL 
                    ];
                /// ------------------------------
                case ApplianceTypeEnum.MANAGEMENT_CLOUD:
                    // WEBSERVER comes from CONFIG; CONNECT_MANAGEMENT has no entry in the
                    // dependency table and adds nothing.
                    return
                    [
                        ApplianceroleEnum.BASE,
                        ApplianceroleEnum.CONFIG,
                        ApplianceroleEnum.DATABASE_MASTER,
                        ApplianceroleEnum.CONNECT_MANAGEMENT,
                        /// WEBSERVER ADDED IN EARLIER STEP
                    ];
                /// ------------------------------
                case ApplianceTypeEnum.MEDIA_NODE:
                    // Neither role has a dependency entry, so MEDIA_NODE stays at exactly these
                    // two roles without WEBSERVER.
                    return
                    [
                        ApplianceroleEnum.BASE,
                        ApplianceroleEnum.CONNECT_MEDIA
                    ];
                /// ------------------------------
                case ApplianceTypeEnum.MANUAL_OVERRIDE:                
                // MANUAL_OVERRIDE and any type not named above, NOT_SET included, get no roles,
                // and expanding an empty list returns an empty list.
                default:
                    return [ ];
                /// ------------------------------
            }
        }

        /// <summary>
        /// Accepts the same three types as thisApplianceShouldRunBootstrapScripts, so the two
        /// currently agree for every type.
        /// </summary>
        public static bool isAnManagementServer(ApplianceTypeEnum appliancetype)
        {
            switch (appliancetype)
            {
                case ApplianceTypeEnum.MANAGEMENT_SUITE:
                case ApplianceTypeEnum.MANAGEMENT_CLOUD:
                case ApplianceTypeEnum.MANAGEMENT:
                    return true;
                /// ------------------------------

                default:
                    return false;
            }
        }


         

        /// <summary>
        /// If the user wishes to install the server normally, via a static/profile install or via the Ignite interface, they should be able to setup the server
        /// via the web interface, without any issues.
        /// I.e, the vi-command should NOT be necessary in these cases
        /// </summary>
        public static bool thisApplianceShouldRunBootstrapScripts(ApplianceTypeEnum appliancetype)
        {
            switch (appliancetype)
            {
                /// If you add a new MANAGEMENT... service, add it here.. 
                case ApplianceTypeEnum.MANAGEMENT_SUITE:
                case ApplianceTypeEnum.MANAGEMENT_CLOUD:
                case ApplianceTypeEnum.MANAGEMENT:
                    return true;
                    /// ------------------------------
                default:
                    return false;
                    /// ------------------------------
            }
        }

         

        /// <summary>
        /// Maps a string to an appliancetype.. 
        /// </summary>
        public static ApplianceTypeEnum MapStringToAppliancetypenum(string content)
        {
            // Null, empty or whitespace-only input maps to NOT_SET without parsing.
            if (string.IsNullOrWhiteSpace(content))
            {
                return ApplianceTypeEnum.NOT_SET;
            }

            content = content.Trim();
            // Case-insensitive after trimming, so " management " becomes MANAGEMENT; Enum.Parse
            // also accepts numeric strings and throws ArgumentException for unknown names.
            return (ApplianceTypeEnum)Enum.Parse(typeof(ApplianceTypeEnum), content, true);          
        }

        public static ApplianceTypeEnum MapStringToAppliancetypenum_autoHandleInvalidStrings(string content
            , Microsoft.Extensions.Logging.ILogger logger
            , ApplianceTypeEnum defaultOnExceptions = ApplianceTypeEnum.NOT_SET)
        {
            try
            {
                // Any exception from the parse is logged as a warning with its message and the
                // input, and the fallback is returned, which is NOT_SET unless the caller passes
                // another value.
                return MapStringToAppliancetypenum(content);
            }
            catch (Exception ex)
            {
                logger.JalviviaWarning($"Failed with '{ex.Message}' when trying to map the appliancetype-string '{content}' to enum. Returning '{defaultOnExceptions}'.");
                return defaultOnExceptions;
            }
        }
    }
}
