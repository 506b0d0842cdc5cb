/*
 * Builds the auto-dial endpoint macro. GetMacro takes the raw script text for MacroType.AutoDial
 * from the helper and fills two placeholder constants with the configured minutes-before buffer
 * and the normalized appliance IP. GetMacroXML wraps that text under MacroName, and removal XML
 * for the macro and its single UI panel also comes from the helper.
 */
using System.Linq;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public class AutoDialMacro : IEndpointMacro
	{
		private readonly EndpointMacroHelper _endpointMacroHelper;
		private readonly ApplicationSettings _appSettings;
		/// <summary>
		/// Changing this renames the macro in both install and removal XML, since both read
		/// MacroName.
		/// </summary>
		private readonly int _macroVersion = 1;

		public AutoDialMacro(EndpointMacroHelper endpointMacroHelper, ApplicationSettings appSettings)
		{
			_endpointMacroHelper = endpointMacroHelper;
			_appSettings = appSettings;
		}

		/// <summary>
		/// For example "DORVILIA_AutoDial_v1".
		/// </summary>
		public string MacroName => $"{MacroPrefix}{_macroVersion}";

		public string MacroPrefix => "DORVILIA_AutoDial_v";

		public string StatusValueKey => EndpointStatusKeys.AutodialMacro;

		public string GetRemovalXML => _endpointMacroHelper.GetMacroRemovalXML(MacroName);

		public MacroType MacroType => MacroType.AutoDial;

		public string[] UiExtensions => new[]{"pnlAutoDial"};

        public bool NeedsIpAddressVariable => false;

        public string GetMacro(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
		{
			applianceIp = ApplianceIpHelper.GetApplianceIP(applianceIp);
			
			string macro = _endpointMacroHelper.GetRawMacro(MacroType);

			int startBufferMinutes = _appSettings.AdvancedSettings.CiscoAutoDialMinutesBefore;
			// Replace only matches this exact declaration text; a setting of 5 becomes "const
			// startBufferMinutes = 5;", and if the raw macro is spelled differently the default
			// stays.
			macro = macro.Replace("const startBufferMinutes = 0;",$"const startBufferMinutes = {startBufferMinutes};");
			macro = macro.Replace("const applianceIP = \"\";",$"const applianceIP = \"{applianceIp}\";");
			
			return macro;
		}

		public string GetMacroXML(string applianceIp, VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false)
		{
			return _endpointMacroHelper.GetMacroXML(GetMacro(applianceIp, videosystemMacros), MacroName);
		}

		public string GetUiExtensionRemovalXML(string uiExtension)
		{
			// Only names listed in UiExtensions get removal XML; any other name yields an empty
			// string.
			if (!UiExtensions.Contains(uiExtension))
			{
				return string.Empty;
			}
			
			return _endpointMacroHelper.GetUiExtensionRemovalXML(uiExtension);
		}
	}
}
