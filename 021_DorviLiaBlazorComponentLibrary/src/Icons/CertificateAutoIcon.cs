/*
 * Defines a certificate icon for the Telerik SVG icon system by setting a name, inline SVG markup
 * and a view box in the constructor. The markup draws a document with a folded corner, text lines,
 * two ribbons and a seal holding a check mark.
 */
using Telerik.SvgIcons;

namespace DorviLia.BlazorComponentLibrary.Icons
{
    /// <summary>
    /// A SVG icon for the automatic certificate setup.
    /// </summary>
    public class CertificateAutoIcon : SvgIconBase
    {
        public CertificateAutoIcon()
        {
            Name = "certificate-auto";
            // Shapes use currentColor, so the icon takes the surrounding text color, and opacity
            // makes some layers lighter. The document outline is drawn twice, first as a faint
            // fill and then as a stroke. The seal's inner circle is filled with the theme surface
            // color variable so the check mark stands out against it.
            Content = @"<title id=""title"">Automatic certificate setup icon</title>
<desc id=""desc"">Document certificate with seal and check mark.</desc>
<circle cx=""128"" cy=""128"" r=""104"" fill=""currentColor"" opacity="".1""/>
<path d=""M68 48h88l38 38v94a20 20 0 0 1-20 20H68a20 20 0 0 1-20-20V68a20 20 0 0 1 20-20z""
      fill=""currentColor"" opacity="".08""/>
<path d=""M68 48h88l38 38v94a20 20 0 0 1-20 20H68a20 20 0 0 1-20-20V68a20 20 0 0 1 20-20z""
      fill=""none"" stroke=""currentColor"" stroke-width=""8"" stroke-linejoin=""round""/>
<path d=""M156 48v33a13 13 0 0 0 13 13h25"" fill=""none"" stroke=""currentColor"" stroke-width=""8"" stroke-linecap=""round"" stroke-linejoin=""round""/>
<path d=""M86 102h64M86 126h72M86 150h48"" stroke=""currentColor"" stroke-width=""8"" stroke-linecap=""round"" opacity="".55""/>

<path d=""M146 173l-12 45 25-11 19 22 13-50z"" fill=""currentColor"" opacity="".32"" stroke=""currentColor"" stroke-width=""7"" stroke-linejoin=""round""/>
<path d=""M188 173l14 45-26-11-18 22-14-50z"" fill=""currentColor"" opacity="".42"" stroke=""currentColor"" stroke-width=""7"" stroke-linejoin=""round""/>
<path d=""M166 119l11 7 13-2 8 11 13 5 2 14 7 11-7 12-2 13-13 5-8 11-13-2-11 7-12-7-13 2-8-11-13-5-2-13-7-12 7-11 2-14 13-5 8-11 13 2z""
      fill=""currentColor"" opacity="".32"" stroke=""currentColor"" stroke-width=""7"" stroke-linejoin=""round""/>
<circle cx=""166"" cy=""165"" r=""33"" fill=""var(--kendo-color-surface)"" stroke=""currentColor"" stroke-width=""7""/>
<path d=""M149 166l12 12 25-27"" fill=""none"" stroke=""currentColor"" stroke-width=""9"" stroke-linecap=""round"" stroke-linejoin=""round""/>";
            // The 256 by 256 view box matches the coordinate space the paths are drawn in, and the
            // icon scales from that space.
            ViewBox = "0 0 256 256";
        }
    }
}
