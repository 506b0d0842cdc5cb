/*
 * Builds the connect-control macro script and the XML commands that install it on an endpoint, or
 * remove it and its panel. GetMacro loads the raw script through the shared EndpointMacroHelper
 * and fills in the SIP domain. GetMacroXML wraps that script in a save-with-overwrite-and-activate
 * command under MacroName. Which domain is used depends on the enabledSipB2BUADomain flag and on
 * the shared ApplicationSettings, read at call time.
 */
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.Appliance.Core.Library.Keys;

namespace DorviLia.SMS.Library
{
    public class ConnectControlMacro : IEndpointMacro
    {
        private readonly EndpointMacroHelper _endpointMacroHelper;
        private readonly ApplicationSettings _appSettings;
        private readonly int _macroVersion = 1;

        public ConnectControlMacro(EndpointMacroHelper endpointMacroHelper, ApplicationSettings appSettings)
        {
            _endpointMacroHelper = endpointMacroHelper;
            _appSettings = appSettings;
        }

        /// <summary>
        /// Version 1 gives "DORVILIA_ConnectControlMacro_v1".
        /// </summary>
        public string MacroName => $"{MacroPrefix}{_macroVersion}";

        /// <summary>
        /// EndpointMacroHelper.MacroIsOfType puts this prefix into its pattern unescaped, so it
        /// must stay free of regex metacharacters. Names made of this prefix plus "1" or "2.5"
        /// count as this macro.
        /// </summary>
        public string MacroPrefix => "DORVILIA_ConnectControlMacro_v";

        public string StatusValueKey => EndpointStatusKeys.ConnectControlMacro;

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
                return MacroType.ConnectControl;
            }
        }

        /// <summary>
        /// Panels with these IDs will be added when the macro is activated
        /// </summary>
        public string[] UiExtensions
        {
            get
            {
                return new string[] { "pnl_JoinGW" };
            }
        }

        /// <summary>
        /// GetMacro never writes an applianceIP value, and the applianceIp argument is ignored
        /// throughout.
        /// </summary>
        public bool NeedsIpAddressVariable => false;

        public string GetMacro(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            string macro = _endpointMacroHelper.GetRawMacro(this.MacroType);

            // Every "[SIP_DOMAIN]" token is replaced. With the flag set, a non-empty advanced
            // B2BUA domain wins, and a null or empty one falls back to the fixed domain. Without
            // the flag, SipDomain is used. If the script file is missing, GetRawMacro yields an
            // empty string and so does this method.
            if (enabledSipB2BUADomain)
            {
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

            return macro;
        }

        public string GetMacroXML(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            return _endpointMacroHelper.GetMacroXML(GetMacro(applianceIp, videosystemMacros, enabledSipB2BUADomain), MacroName);
        }

        /// <summary>
        /// An id outside UiExtensions, compared case-sensitively, gives an empty string instead of
        /// a command, so callers must treat empty as nothing to send.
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
