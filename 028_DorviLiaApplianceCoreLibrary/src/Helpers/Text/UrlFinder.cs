/*
 * Finds http and https URLs in text: GetAllUrls scans for 'h', IsUrlAtPosition checks the chosen
 * prefix list, and GetUrlFromPosition extends the match to the next stop character and trims
 * trailing punctuation. The scan index is shared by reference, so each URL is consumed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.Helpers.Text;

// The purpose of this class is to provide helper methods to find http- and https-urls inside strings
public class UrlFinder
{
    public enum UrlType { 
        Https,
        Http,
        Both
    }

    /// <summary>
    /// Text of 10 characters or fewer yields no URLs, and a found URL must be longer than 10
    /// characters to be kept.
    /// </summary>
    private static readonly int _minimumLength = 10;
    private static readonly List<string> _httpsStarts = new() { "https://", "HTTPS://" };
    private static readonly List<string> _httpStarts = new() { "http://", "HTTP://" };
    private static readonly List<string> _urlStarts = new() { "https://", "http://", "HTTPS://", "HTTP://" };
    private static string _stopChars = "\"'\n\r\t \\<";
    private static readonly string _dropTrailingChars = ".,;:>";


	public List<string> GetAllUrls(ReadOnlySpan<char> textSpan, UrlType urlType = UrlType.Both)
	{
		var urls = new List<string>();

		if (textSpan.IsEmpty || textSpan.Length <= _minimumLength)
			return urls;

		for (int i = 0; i < textSpan.Length; i++)
		{
			if (textSpan[i] == 'h' && IsUrlAtPosition(textSpan, i, urlType))
			{
				// The index is moved to the URL's end, so the scan resumes after it instead of
				// re-entering it.
				var url = GetUrlFromPosition(textSpan, ref i);
				if (url.Length > _minimumLength)
				{
					urls.Add(url.ToString());
				}
			}
		}

		return urls.Distinct().ToList();
	}


    private bool IsUrlAtPosition(ReadOnlySpan<char> text, int position, UrlType urlType)
    {
        // At least 10 characters must remain from the position, so a shorter tail is never a
        // match.
        if (text.Length < position + _minimumLength)
            return false;
        foreach (var start in urlType == UrlType.Both ? _urlStarts : urlType == UrlType.Https ? _httpsStarts : _httpStarts)
        {
            if (text[position..].StartsWith(start.AsSpan()))
                return true;
        }
        return false;
    }

    public ReadOnlySpan<char> GetUrlFromPosition(ReadOnlySpan<char> text, ref int position)
    {
        var start = position;

        while (position < text.Length)
        {
            if(_stopChars.Contains(text[position]))
            {
                MakeSureUrlEndIsOk(text, ref position);
				return text.Slice(start, position - start);
            }
           
            position++;
        }

		// With no stop character the URL runs to the end of the text and trailing punctuation is
		// kept.
		return text[start..];
	}

    private void MakeSureUrlEndIsOk(ReadOnlySpan<char> text,ref int position)
    {
        while(position > 0)
        {
            var current = text[position-1];
			if (!_dropTrailingChars.Contains(current))
				return;

            position--;
		}
    }
}
