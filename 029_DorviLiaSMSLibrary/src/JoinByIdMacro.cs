/*
 * Builds the join-by-id macro script for an endpoint, fills in its configurable constants, and
 * produces the XML to install it or to remove it and its three panels. GetMacro copies the raw
 * script from EndpointMacroHelper into a StringBuilder and rewrites six constant lines: the
 * dual-screen suffix, the SIP domain, the appliance address and three service-button flags. The
 * suffix comes from the per-call VideosystemMacros, while the domain and button flags come from
 * the shared ApplicationSettings. GetMacroXML saves the result with overwrite under MacroName and
 * activates it.
 */
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.SMS.Library.Models;
using System.Text;

namespace DorviLia.SMS.Library
{
    public class JoinByIdMacro : IEndpointMacro
    {
        private readonly EndpointMacroHelper _endpointMacroHelper;
        private readonly ApplicationSettings _appSettings;
        private readonly int _macroVersion;

        public JoinByIdMacro(EndpointMacroHelper endpointMacroHelper, ApplicationSettings appSettings)
        {
            _endpointMacroHelper = endpointMacroHelper;
            _appSettings = appSettings;
            _macroVersion = 1;
        }

        public string MacroName => $"{MacroPrefix}{_macroVersion}";

        public string MacroPrefix => "DORVILIA_JoinById_v";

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
                return MacroType.JoinById;
            }
        }

        /// <summary>
        /// Panels with these IDs will be added when the macro is activated
        /// </summary>
        public string[] UiExtensions
        {
            get
            {
                return new string[] { "pnlJoinTeamsMeeting", "pnlJoinZoomMeeting", "pnlJoinGoogleMeeting" };
            }
        }

        /// <summary>
        /// When passed to EndpointHasLastestMacro as checkIpVariable, false leaves the applianceIP
        /// line out of the compared variables.
        /// </summary>
        public bool NeedsIpAddressVariable => false;

        /// <summary>
        /// enabledSipB2BUADomain is ignored, so sip_domain always takes SipDomain.
        /// </summary>
        public string GetMacro(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            applianceIp = ApplianceIpHelper.GetApplianceIP(applianceIp);

            StringBuilder macro = new StringBuilder(_endpointMacroHelper.GetRawMacro(this.MacroType));

            // ConnectDualScreenFeature takes precedence: with both flags true the suffix is
            // ".-d-.", and with neither the constant stays "".
            string dualScreenUrlSuffix = "";
            if (videosystemMacros.ConnectDualScreenFeature)
            {
                dualScreenUrlSuffix = ".-d-.";
            }
            else if (videosystemMacros.ConnectAlwaysDualScreenFeature)
            {
                dualScreenUrlSuffix = ".-a-.";
            }
            // Each replacement needs the exact default line from the script file, for example
            // const show_zoom = true;. A file that ships a different default or spacing keeps its
            // own value.
            macro.Replace("const dualScreenUriSuffix = \"\";", "const dualScreenUriSuffix = \"" + dualScreenUrlSuffix + "\";");
            macro.Replace("const sip_domain = \"\";", "const sip_domain = \"" + _appSettings.SipDomain + "\";");
            macro.Replace("const applianceIP = \"\";", "const applianceIP = \"" + applianceIp + "\";");
            // bool.ToString gives "True" or "False", so ToLower is needed to produce JavaScript
            // literals. These also match the (true|false) pattern that EndpointHasLastestMacro
            // compares, so toggling a button setting marks installed copies as out of date.
            macro.Replace("const show_google = true;", "const show_google = " + _appSettings.MacroButtonShowGoogleMeet.ToString().ToLower() + ";");
            macro.Replace("const show_teams = true;", "const show_teams = " + _appSettings.MacroButtonShowTeams.ToString().ToLower() + ";");
            macro.Replace("const show_zoom = true;", "const show_zoom = " + _appSettings.MacroButtonShowZoom.ToString().ToLower() + ";");

            return macro.ToString();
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
