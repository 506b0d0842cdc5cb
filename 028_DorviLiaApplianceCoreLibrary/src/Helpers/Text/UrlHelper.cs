using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace DorviLia.Appliance.Core.Library.Helpers.Text;

/// <summary>
/// This class provides helper methods to find urls inside strings. 
/// </summary>
public static class UrlHelper
{
	private static readonly UrlFinder _urlFinder = new();
	private static readonly SecureUrlsFixer _secureUrlsFixer = new();
	static UrlHelper()
	{
		ProtectMimecastHosts = new[] { "mimecast.com", "mimecastprotect.com" }.ToList().AsReadOnly();
	}

	#region Public methods
	/// <summary>
	/// Checks if the given input is an absolute url whose host matches the host specified
	/// </summary>
	/// <param name="input">The url to check</param>
	/// <param name="host">The host to check against, e.g. google.com</param>
	/// <returns>Returns true if the input is a valid url for the host specified, otherwise false</returns>
	public static bool IsValidUrl(string input, string host)
	{
		return Uri.TryCreate(input, UriKind.Absolute, out var uriResult) && uriResult.Host.Equals(host, StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Returns all urls in a string where they are <see cref="UrlFinder.UrlType.Both">https/http</see>
	/// </summary>
	public static List<string> GetAllUrls(string content, UrlFinder.UrlType urlType = UrlFinder.UrlType.Both, bool autoconvertAmp = true)
    {
        // Only "&amp;" is decoded, and only after extraction and de-duplication; other entities
        // stay as found.
        if (autoconvertAmp)
            return _urlFinder.GetAllUrls(content.AsSpan(), urlType).Select(u => u.Replace("&amp;", "&")).ToList();

		return _urlFinder.GetAllUrls(content.AsSpan(), urlType);
	}

	public static List<UrlContainerClass> GetAllUrls_complex(string content, ILogger logger, UrlFinder.UrlType urlType = UrlFinder.UrlType.Both)
    {
        // A null content string becomes an empty span, which gives an empty list.
        var urlstrings = _urlFinder.GetAllUrls(content.AsSpan(), urlType);

        return UrlStringsToUrlContainerClass(urlstrings, logger);
	}

    /// <summary>
    /// URLs that fail to parse are logged as warnings and left out. The result can therefore be
    /// shorter than the input, but order is kept.
    /// </summary>
    public static List<UrlContainerClass> UrlStringsToUrlContainerClass(List<string> urls, ILogger logger)
    {
        var returnlist = new List<UrlContainerClass>();

        foreach (var item in urls)
        {
            try
            {
                returnlist.Add(new(item));
			}
            catch (Exception ex) 
            {
                logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to parse '{item}' into a UrlContainerClass.");
            }
        }    

        return returnlist;                
	}

    /// <summary>
    /// A method that uses Regular Expression matching of text to string-lists of all matches
    /// </summary>
    /// <param name="content">Any text that has a RegEx-matching string inside it</param>
    /// <param name="regexstring"> any valid regex-string that matches content of text, inlucuding or excluding text</param>
    /// <param name="alphabetic">Should the output list be sorted alphabetically?</param>
    /// <returns>Returns a list of all distinct matches found using the regex-string</returns>
    public static List<string> GetMatchesAsStringcollections(string content, string regexstring, bool alphabetic = false)
    {
        if(content == null || regexstring == null) 
            return new List<string>();

        // An invalid pattern throws ArgumentException here. Matching ignores case.
        Regex regex = new Regex(regexstring, RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // OrderBy uses the default, culture-sensitive string comparison.
        if (alphabetic)
            return [.. (from Match m in regex.Matches(content) select m?.Value).Distinct().OrderBy(m => m)];
        
        return (from Match m in regex.Matches(content) select m?.Value).Distinct().ToList();
    }


    /// <summary>
    /// AppointmentBody is rewritten in place, and only when an Outlook or Google marker is found;
    /// otherwise it is left untouched.
    /// </summary>
    public static void ReplaceAllSecurelinks(Matchinginput input, ILogger logger)
    {
        // Ensure the appointment body is not null or whitespace
        if (string.IsNullOrWhiteSpace(input.AppointmentBody)) { return; }
        // Outlook-protected links
        if (input.AppointmentBody.IndexOf(SecureUrlsFixer.OutlookProtectionIdentifier, StringComparison.Ordinal) > -1)
        {
            input.AppointmentBody = ReplaceAllSecurelinks(input.AppointmentBody, logger);
        }
        // Google-protected links
		else if (SecureUrlsFixer.ContainsGoogleSecuredUrls(input.AppointmentBody.AsSpan()))
			input.AppointmentBody = ReplaceAllSecurelinks(input.AppointmentBody, logger);
	}
	public static string ReplaceAllSecurelinks(string text, ILogger logger)
	{
		// Ensure the text is not null or whitespace
		if (string.IsNullOrWhiteSpace(text)) { return text; }
		// Outlook-protected links
		if (text.IndexOf(SecureUrlsFixer.OutlookProtectionIdentifier, StringComparison.Ordinal) > -1)
		{
			return _secureUrlsFixer.ReplaceAllSecurelinks(text, logger);
		}
		// Google-protected links
		else if (SecureUrlsFixer.ContainsGoogleSecuredUrls(text.AsSpan()))
			return _secureUrlsFixer.ReplaceAllSecurelinks(text, logger);
		// Text without a known marker comes back as the same instance.
		return text;
	}
	#endregion

	public static ReadOnlyCollection<string> ProtectMimecastHosts { get; }

	[DebuggerDisplay("Host: {Uri?.Host}, Parameters: {QueryParameters}")]
	public class UrlContainerClass
	{
        public UrlContainerClass(string urlstringRaw)
        {
			UrlString_RAW = urlstringRaw;
            // Because lengths are compared, UrlWasHttpencoded is also set when Trim only removed
            // surrounding whitespace.
            UrlString = UrlString_RAW?.Replace("&amp;", "&")?.Trim();
            if (urlstringRaw?.Length != UrlString?.Length)
                UrlWasHttpencoded = true;

			// This throws for null or non-absolute strings; UrlStringsToUrlContainerClass catches
			// and logs these.
			Uri = new(UrlString);

            // Values come back URL-decoded, and a repeated key keeps all its values.
            QueryParameters = HttpUtility.ParseQueryString(Uri.Query);
		}

        public string UrlString_RAW { get; set; }
        public string UrlString { get; private set; }
        public Uri Uri { get; private set; }    
        public bool UrlWasHttpencoded { get; private set; } = false;
		public NameValueCollection QueryParameters { get; private set; }
	}
}
