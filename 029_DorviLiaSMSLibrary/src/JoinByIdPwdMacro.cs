/*
 * Builds the join-by-id-with-password macro script and the XML to install it or to remove it and
 * its three panels. GetMacro copies the raw script from EndpointMacroHelper into a StringBuilder
 * and rewrites five constant lines: the dual-screen suffix, the SIP domain and three
 * service-button flags. The domain comes from the shared settings, but the suffix and the button
 * flags all come from the per-call VideosystemMacros, so each endpoint can show its own set of
 * buttons. GetMacroXML saves the result with overwrite under MacroName and activates it.
 */
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.EndpointMacros;
using System.Text;
using DorviLia.Appliance.Core.Library.Keys;

namespace DorviLia.SMS.Library
{
    public class JoinByIdPwdMacro : IEndpointMacro
    {
        private readonly EndpointMacroHelper _endpointMacroHelper;
        private readonly ApplicationSettings _appSettings;
        private readonly int _macroVersion;

        public JoinByIdPwdMacro(EndpointMacroHelper endpointMacroHelper, ApplicationSettings appSettings)
        {
            _endpointMacroHelper = endpointMacroHelper;
            _appSettings = appSettings;
            _macroVersion = 1;
        }

        public string MacroName => $"{MacroPrefix}{_macroVersion}";
        /// <summary>
        /// MacroIsOfType anchors its pattern at this prefix followed by digits. As a result, names
        /// of the plain join-by-id macro do not match this prefix, and this macro's names do not
        /// match that one.
        /// </summary>
        public string MacroPrefix => "DORVILIA_JoinByIdPwd_v";

        public string StatusValueKey => EndpointStatusKeys.JoinByIdPwdMacro;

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
                return MacroType.JoinByIdPwd;
            }
        }

        /// <summary>
        /// Panels with these IDs will be added when the macro is activated
        /// </summary>
        public string[] UiExtensions
        {
            get
            {
                return new string[] { "join_teams_by_id", "join_zoom_by_id", "join_googlemeet_by_id" };
            }
        }

        public bool NeedsIpAddressVariable => false;

        /// <summary>
        /// applianceIp and enabledSipB2BUADomain are not used: no applianceIP constant is written,
        /// and sip_domain always takes SipDomain.
        /// </summary>
        public string GetMacro(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            StringBuilder macro = new StringBuilder(_endpointMacroHelper.GetRawMacro(this.MacroType));

            // ConnectDualScreenFeature wins: both flags true give ".-d-.", only the always flag
            // gives ".-a-.", and neither leaves the constant empty.
            string dualScreenUrlSuffix = "";
            if (videosystemMacros.ConnectDualScreenFeature)
            {
                dualScreenUrlSuffix = ".-d-.";
            }
            else if (videosystemMacros.ConnectAlwaysDualScreenFeature)
            {
                dualScreenUrlSuffix = ".-a-.";
            }
            macro.Replace("const dualScreenUriSuffix = \"\";", "const dualScreenUriSuffix = \"" + dualScreenUrlSuffix + "\";");
            macro.Replace("const sip_domain = \"\";", "const sip_domain = \"" + _appSettings.SipDomain + "\";");
            // Lower-casing turns "True" or "False" into JavaScript literals. Only the exact
            // default line ending "= true;" is replaced, so a script that ships false keeps it.
            macro.Replace("const show_google = true;", "const show_google = " + videosystemMacros.JoinByIdPwdGoogle.ToString().ToLower() + ";");
            macro.Replace("const show_teams = true;", "const show_teams = " + videosystemMacros.JoinByIdPwdTeams.ToString().ToLower() + ";");
            macro.Replace("const show_zoom = true;", "const show_zoom = " + videosystemMacros.JoinByIdPwdZoom.ToString().ToLower() + ";");

            return macro.ToString();
        }

        public string GetMacroXML(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            return _endpointMacroHelper.GetMacroXML(GetMacro(applianceIp, videosystemMacros, enabledSipB2BUADomain), MacroName);
        }

        /// <summary>
        /// Ids are checked case-sensitively against UiExtensions; any other id returns an empty
        /// string rather than a command.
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
