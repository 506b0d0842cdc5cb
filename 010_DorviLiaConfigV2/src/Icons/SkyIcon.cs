/*
 * Builds the product's SVG icons as static Telerik SvgIconBase objects on a 512 by 512 view box,
 * each created once when its auto-property is initialized. Outline icons share one stroke
 * attribute string, so they draw in the current color with round joins. Badge icons put one to
 * three letters inside a rounded square. CertificateAuto comes from its own CertificateAutoIcon
 * class.
 */
using Telerik.SvgIcons;

namespace DorviLia.BlazorComponentLibrary.Icons
{
    /// <summary>
    /// The product's own icons (platforms, makers and features) for TelerikSvgIcon and button Icon
    /// parameters. Makers and platforms are shown as a lettered badge.
    /// </summary>
    public static class SkyIcon
    {
        /// <summary>
        /// Spliced into each outline shape: no fill and a currentColor stroke, so the icon follows
        /// the surrounding text color, with a width of 32 out of 512.
        /// </summary>
        private const string Stroke = "fill=\"none\" stroke=\"currentColor\" stroke-width=\"32\" stroke-linecap=\"round\" stroke-linejoin=\"round\"";

        /// <summary>
        /// Every icon this helper builds has the same view box, so all coordinates below are in 0
        /// to 512.
        /// </summary>
        private static SvgIconBase Icon(string name, string content) => new() { Name = name, Content = content, ViewBox = "0 0 512 512" };

        /// <summary>
        /// The font size depends on the letter count: more than two letters get 150, otherwise 200.
        /// For example, "365" is set at 150 and "HP" at 200, so both fit the 416-wide square. The
        /// text is centred at x 256 on a baseline at y 320.
        /// </summary>
        private static SvgIconBase Badge(string name, string letters) =>
            Icon(name, $"<rect x=\"48\" y=\"48\" width=\"416\" height=\"416\" rx=\"96\" {Stroke}/><text x=\"256\" y=\"320\" font-size=\"{(letters.Length > 2 ? 150 : 200)}\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"currentColor\">{letters}</text>");

        public static ISvgIcon CertificateAuto { get; } = new CertificateAutoIcon();
        public static ISvgIcon CertificateCustom { get; } = Icon("certificate-custom", $"<path d=\"M112 48h192l96 96v320H112z\" {Stroke}/><circle cx=\"256\" cy=\"288\" r=\"64\" {Stroke}/><path d=\"M224 344l-24 88 56-32 56 32-24-88\" {Stroke}/>");
        public static ISvgIcon Cisco { get; } = Badge("cisco", "CI");
        public static ISvgIcon DialOut { get; } = Icon("dial-out", $"<path d=\"M144 64l64 96-48 48c32 64 80 112 144 144l48-48 96 64-48 80C224 432 80 288 64 112z\" {Stroke}/><path d=\"M320 64h128v128M448 64L304 208\" {Stroke}/>");
        public static ISvgIcon Gcal { get; } = Badge("gcal", "G");
        public static ISvgIcon HPPoly { get; } = Badge("hp-poly", "HP");
        public static ISvgIcon JoinById { get; } = Icon("join-by-id", $"<rect x=\"48\" y=\"112\" width=\"416\" height=\"288\" rx=\"48\" {Stroke}/><path d=\"M144 208v96M208 208h48a48 48 0 0 1 0 96h-48zM352 208v96\" {Stroke}/>");
        public static ISvgIcon M365 { get; } = Badge("m365", "365");
        public static ISvgIcon MSTeams { get; } = Badge("ms-teams", "T");
        public static ISvgIcon Obtp { get; } = Icon("obtp", $"<circle cx=\"256\" cy=\"256\" r=\"192\" {Stroke}/><circle cx=\"256\" cy=\"256\" r=\"96\" fill=\"currentColor\"/>");
        public static ISvgIcon VideoSystems { get; } = Icon("video-systems", $"<rect x=\"48\" y=\"96\" width=\"416\" height=\"256\" rx=\"32\" {Stroke}/><circle cx=\"256\" cy=\"224\" r=\"48\" {Stroke}/><path d=\"M192 432h128M256 352v80\" {Stroke}/>");
        public static ISvgIcon WebexIcon { get; } = Badge("webex", "W");
    }
}
