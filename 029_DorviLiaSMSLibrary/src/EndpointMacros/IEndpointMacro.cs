namespace DorviLia.SMS.Library.EndpointMacros
{
	/// <summary>
	/// One macro for a video system: its deployment command, its removal XML, and the UI extensions
	/// to deregister.
	/// </summary>
	public interface IEndpointMacro
	{
		MacroType MacroType { get; }
		string MacroName { get; }  
		string StatusValueKey { get; }
		string MacroPrefix { get; }

		/// <summary>
		/// Get the macro deployment command 
		/// </summary>
		/// <param name="applianceIp">Appliance IP address</param>
		/// <returns>String containing XML command.</returns>
		string GetMacro(string? applianceIp, Models.VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false);
		/// <summary>
		/// Takes the same arguments as GetMacro.
		/// </summary>
		string GetMacroXML(string? applianceIp, Models.VideosystemMacros videosystemMacros, bool enabledSipB2BUADomain = false);

		/// <summary>
		/// Return the XML for removing the macro.
		/// </summary>
		/// <returns>The XML required to deregister the macro from the endpoint.</returns>
		string GetRemovalXML { get; }
		/// <summary>
		/// Pairs with UiExtensions, giving removal XML for one extension name.
		/// </summary>
		string GetUiExtensionRemovalXML(string uiExtension);

		/// <summary>
		/// Gets an array of UiExtensions to deregister. These refer to UiExtensions that have been used in the past.
		/// </summary>
		string[] UiExtensions { get; }

		/// <summary>
		/// Flags if this macro uses the {{IpAddress}} token. This allows us to tell which macros will need to be
		/// updated if the IP address of the appliance changes.
		/// </summary>
		bool NeedsIpAddressVariable { get; }
	}
}
