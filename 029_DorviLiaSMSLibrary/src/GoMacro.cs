/*
 * Builds the Go macro script, filling in the SIP domain and a dual-screen URI suffix, and produces
 * the XML commands that install or remove it and its single panel. Both values are spliced into
 * placeholder tokens of the raw script loaded through EndpointMacroHelper. The domain depends on
 * enabledSipB2BUADomain and the shared settings, while the suffix depends on the per-call
 * VideosystemMacros flags. GetMacroXML saves the result with overwrite under MacroName and
 * activates it.
 */
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.Appliance.Core.Library.Keys;

namespace DorviLia.SMS.Library
{
    public class GoMacro : IEndpointMacro
    {
        private ApplicationSettings _appSettings;
        private readonly EndpointMacroHelper _endpointMacroHelper;
        private readonly int _macroVersion;
        public GoMacro(EndpointMacroHelper endpointMacroHelper, ApplicationSettings appSettings)
        {
            _appSettings = appSettings;
            _endpointMacroHelper = endpointMacroHelper;
            _macroVersion = 1;
        }
        public string MacroPrefix => "DORVILIA_Go_v";
        public string MacroName => $"{MacroPrefix}{_macroVersion}";

        public string StatusValueKey => EndpointStatusKeys.GoMacro;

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
                return MacroType.Go;
            }
        }

        /// <summary>
        /// Panels with these IDs will be added when the macro is activated
        /// </summary>
        public string[] UiExtensions
        {
            get
            {
                return new string[] { "dorvilia_go" };
            }
        }

        /// <summary>
        /// The script never receives an applianceIP value, and the applianceIp argument is not
        /// used.
        /// </summary>
        public bool NeedsIpAddressVariable => false;

        public string GetMacro(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            string macro = _endpointMacroHelper.GetRawMacro(this.MacroType);

            // Replace SIP domain
            if (enabledSipB2BUADomain)
            {
                // When the flag is set, each "[SIP_DOMAIN]" token takes a non-empty advanced B2BUA
                // domain, or the fixed fallback domain when that setting is null or empty. When
                // the flag is clear, SipDomain is used.
                if (string.IsNullOrEmpty(_appSettings.AdvancedSettings.SipB2BUserAgentDomain))
                {
                    macro = macro.Replace("[SIP_DOMAIN]", "interop.gateway.example");
                }
                else
                {
                    macro = macro.Replace("[SIP_DOMAIN]", _appSettings.AdvancedSettings.SipB2BUserAgentDomain);
                }
            }
            else
            {
                macro = macro.Replace("[SIP_DOMAIN]", _appSettings.SipDomain);
            }

            // ConnectDualScreenFeature wins over ConnectAlwaysDualScreenFeature. With both true
            // the suffix is ".-d-.", with only the second it is ".-a-.", and with neither the
            // token is removed by replacing it with an empty string.
            string dualScreenUrlSuffix = "";
            if (videosystemMacros.ConnectDualScreenFeature)
            {
                dualScreenUrlSuffix = ".-d-.";
            }
            else if (videosystemMacros.ConnectAlwaysDualScreenFeature)
            {
                dualScreenUrlSuffix = ".-a-.";
            }
            macro = macro.Replace("[DUAL_SCREEN_SUFFIX]", dualScreenUrlSuffix);

            return macro;
        }

        public string GetMacroXML(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            return _endpointMacroHelper.GetMacroXML(GetMacro(applianceIp, videosystemMacros, enabledSipB2BUADomain), MacroName);
        }

        /// <summary>
        /// Only "dorvilia_go", matched case-sensitively, yields a removal command; any other id
        /// gives an empty string.
        /// </summary>
        public string GetUiExtensionRemovalXML(string uiExtension)
        {
            // Remove panel only if it is active
            if (!UiExtensions.Contains(uiExtension))
                return string.Empty;

            return _endpointMacroHelper.GetUiExtensionRemovalXML(uiExtension);
        }
    }
}
