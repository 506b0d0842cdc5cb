using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.Appliance.Core.Library.Keys;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Installs the in-room booking script. The script calls back to the appliance, so it carries
    /// the appliance address and the shared booking token.
    /// </summary>
    public class BookingMacro : IEndpointMacro
    {
        private readonly EndpointMacroHelper _endpointMacroHelper;
        private readonly int _macroVersion = 1;

        public BookingMacro(EndpointMacroHelper endpointMacroHelper)
        {
            _endpointMacroHelper = endpointMacroHelper;
        }

        /// <summary>
        /// With version 1 this gives "JOIN_BookNow_v1". Changing the version changes the name saved
        /// on the device.
        /// </summary>
        public string MacroName => $"{MacroPrefix}{_macroVersion}";
        public string MacroPrefix => "JOIN_BookNow_v";

        public string StatusValueKey => EndpointStatusKeys.BookingMacro;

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
                return MacroType.InRoomBooking;
            }
        }

        /// <summary>
        /// Panels with these IDs will be added when the macro is activated
        /// </summary>
        public string[] UiExtensions
        {
            get
            {
                return new string[] { "pnlBookMeeting", "pnlAddParticipant" };
            }
        }

        /// <summary>
        /// True because the script below embeds an applianceIP value.
        /// </summary>
        public bool NeedsIpAddressVariable => true;

        public string GetMacro(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            // We need to add the applianceIP to the macroscript, check the endpointIP
            // if it is 127.0.0.1 the macro will not call the appliance-server correctly
            applianceIp = ApplianceIpHelper.GetApplianceIP(applianceIp);

            string macro = _endpointMacroHelper.GetRawMacro(this.MacroType);
            // Only the exact empty declaration is filled. A template with different spacing stays
            // unchanged.
            macro = macro.Replace("const applianceIP = \"\";", "const applianceIP = \"" + applianceIp + "\";");

            var bookingToken = _endpointMacroHelper.GetBookingMacroToken();
            // Every device gets the same stored token.
            macro = macro.Replace("const token = \"\";", "const token = \"" + bookingToken + "\";");

            return macro;
        }

        public string GetMacroXML(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
        {
            // This script does not use the domain flag, so false is passed.
            return _endpointMacroHelper.GetMacroXML(GetMacro(applianceIp, videosystemMacros, false), MacroName);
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
