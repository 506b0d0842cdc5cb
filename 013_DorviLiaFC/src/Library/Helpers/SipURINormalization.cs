/*
 * Provides a generated regex that captures the data segment from "jbi." prefixed SIP addresses.
 */
using System.Text.RegularExpressions;

namespace DorviLia.FC.Library.Helpers;

internal partial class SipURINormalization
{
    [GeneratedRegex("^jbi\\.(?<data>[^.]+)(?:\\.-[^.]+-\\.)?@")]
    internal static partial Regex JbiPrefixRegex();
}
