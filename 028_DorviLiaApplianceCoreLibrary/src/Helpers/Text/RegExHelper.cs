/*
 * Removes every character that is not an ASCII digit 0-9.
 */
using System.Text.RegularExpressions;

namespace DorviLia.Appliance.Core.Library.Helpers.Text;

public class RegExHelper
{
    public static string GetDigitsOnly(string text)
    {
        return Regex.Replace(text, "[^0-9]", "");
    }
}
