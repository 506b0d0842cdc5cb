/*
 * Produces the dual-screen macro script with its SIP domain filled in, plus the XML commands that
 * install or remove it on an endpoint. GetMacro loads the raw script through EndpointMacroHelper
 * and rewrites its sip_domain constant. GetMacroXML saves the result with overwrite under
 * MacroName and then activates it. No panels belong to this macro.
 */
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.Appliance.Core.Library.Keys;

namespace DorviLia.SMS.Library
{
    public class DualScreensMacro : IEndpointMacro
    {
        private readonly EndpointMacroHelper _endpointMacroHelper;
        private readonly ApplicationSettings _appSettings;
        private readonly int _macroVersion = 1;

        public DualScreensMacro(EndpointMacroHelper endpointMacroHelper, ApplicationSettings appSettings)
        {
            _endpointMacroHelper = endpointMacroHelper;
            _appSettings = appSettings;
        }

        public string MacroName => $"{MacroPrefix}{_macroVersion}";

        public string MacroPrefix => "DORVILIA_DualScreen_v";

        public string StatusValueKey => EndpointStatusKeys.JoinByIdMacro;

        public string GetRemovalXML
        {
            get
            {
                return _endpointMacroHelper.GetMacroRemovalXML(MacroName);
            }
        }

        /// <summary>
        /// Different macro types
        /// The formats are different depending on the MacroType
        /// </summary>
        public MacroType MacroType
        {
            get
            {
                return MacroType.DualScreens;
            }
        }

        /// <summary>
        /// Panels with these IDs will be added when the macro is activated
        /// </summary>
        public string[] UiExtensions
        {
            get
            {
                // Empty, so GetUiExtensionRemovalXML returns an empty string for every id.
                return new string[] { };
            }
        }

        public bool NeedsIpAddressVariable => false;

        /// <summary>
        /// applianceIp and videosystemMacros are not used, so the output depends only on the script
        /// file and the settings.
        /// </summary>
        public string GetMacro(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            // We need to add the domain to the makro
            // Use an advanced setting if it is not nullOrEmpty

            string macro = _endpointMacroHelper.GetRawMacro(this.MacroType);

            // Only the exact line const sip_domain = ""; is rewritten. A script whose constant
            // already holds a value, or is spaced differently, passes through unchanged. With the
            // flag set, a non-empty advanced B2BUA domain is used and a null or empty one gives
            // the fixed fallback domain; otherwise SipDomain is used.
            if (enabledSipB2BUADomain)
            {
                if (string.IsNullOrEmpty(_appSettings.AdvancedSettings.SipB2BUserAgentDomain))
                {
                    macro = macro.Replace("const sip_domain = \"\";", "const sip_domain = \"interop.gateway.example\";");
                }
                else
                {
                    macro = macro.Replace("const sip_domain = \"\";", "const sip_domain = \"" + _appSettings.AdvancedSettings.SipB2BUserAgentDomain + "\";");
                }
            }
            else
            {
                macro = macro.Replace("const sip_domain = \"\";", "const sip_domain = \"" + _appSettings.SipDomain + "\";");
            }

            // EndpointHasLastestMacro compares the sip_domain value in both scripts, so changing
            // the configured domain makes the copy installed on an endpoint count as out of date.
            return macro;
        }

        public string GetMacroXML(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            return _endpointMacroHelper.GetMacroXML(GetMacro(applianceIp, videosystemMacros, enabledSipB2BUADomain), MacroName);
        }

        public string GetUiExtensionRemovalXML(string uiExtension)
        {
            // Remove panel only if it is active
            if (!UiExtensions.Contains(uiExtension))
                return string.Empty;

            return _endpointMacroHelper.GetUiExtensionRemovalXML(uiExtension);
        }
    }
}
