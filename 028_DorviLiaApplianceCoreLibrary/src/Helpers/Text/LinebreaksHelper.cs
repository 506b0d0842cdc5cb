using DorviLia.Appliance.Core.Library.OperatingSystems;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.Helpers.Text;

public static class LinebreaksHelper
{
    /// <summary>Ensures the <paramref name="text">string</paramref> uses the current 
    /// operating system's linebreak char.<br></br>Replacing literal 
    /// \n or \r\n with \n or \r\n depending on <see cref="OsType"/></summary>
    public static string? ForceCurrentOS(string? text)
    {
        if (text == null) return text;
        switch (OsType)
        {
            case DorviLiaOsTypes.Windows:
                return ForceWindows(text);
            case DorviLiaOsTypes.Unknown:
            case DorviLiaOsTypes.Linux:
            default:
                return ForceLinux(text);
        }
    }


    public static string? ForceLinux(string? text)
    {
        if (text == null) return text;
        // These are verbatim strings, so this replaces the two-character text \r\n with \n, not
        // real control characters.
        return text.Replace(@"\r\n", @"\n");
    }
    public static string? ForceWindows(string? text)
    {
        if (text == null) return text;
        // The marker keeps the \n inside \r\n from being converted twice: literal a\r\nb\nc
        // becomes a\r\nb\r\nc.
        return text.Replace(@"\r\n", @"#-BRK-#").Replace(@"\n", @"#-BRK-#").Replace(@"#-BRK-#", @"\r\n");
    }

    private static readonly DorviLiaOsTypes OsType = Helper.GetOsType();
}
