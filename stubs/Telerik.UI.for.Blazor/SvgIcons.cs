// A small replacement of Telerik UI for Blazor, which NuGet does not serve here:
// Telerik.SvgIcons, the icon type and the icons that 010, 021 and 025 name, each drawn as a simple SVG.
namespace Telerik.SvgIcons
{
    public interface ISvgIcon
    {
        string Name { get; }
        string Content { get; }
        string ViewBox { get; }
    }

    public class SvgIconBase : ISvgIcon
    {
        public string Name { get; set; } = "";
        public string Content { get; set; } = "";
        public string ViewBox { get; set; } = "0 0 512 512";
    }

    public class SvgIcon : SvgIconBase
    {
        private const string Stroke = "fill=\"none\" stroke=\"currentColor\" stroke-width=\"40\" stroke-linecap=\"round\" stroke-linejoin=\"round\"";

        private SvgIcon(string name, string paths)
        {
            Name = name;
            // A string that starts with '<' is used as ready SVG markup; any other string is
            // treated as path data and wrapped in one path element with the shared round stroke.
            // Every icon here is therefore an outline drawn in the current text color inside the
            // default 512 by 512 view box.
            Content = paths.StartsWith('<') ? paths : $"<path d=\"{paths}\" {Stroke}/>";
        }

        /// <summary>
        /// The character is drawn as an SVG text element over a stroked circle, so its shape
        /// depends on the browser's font. Telerik's own icons are drawn from path data instead.
        /// </summary>
        private static SvgIcon Letter(string name, string letter) =>
            new(name, $"<circle cx=\"256\" cy=\"256\" r=\"200\" {Stroke}/><text x=\"256\" y=\"330\" font-size=\"220\" text-anchor=\"middle\" fill=\"currentColor\">{letter}</text>");

        public static SvgIcon All { get; } = new("all", "M96 96h128v128H96zM288 96h128v128H288zM96 288h128v128H96zM288 288h128v128H288z");
        public static SvgIcon ArrowDown { get; } = new("arrow-down", "M256 80v352M128 304l128 128 128-128");
        public static SvgIcon ArrowLeft { get; } = new("arrow-left", "M432 256H80M208 128L80 256l128 128");
        public static SvgIcon ArrowRight { get; } = new("arrow-right", "M80 256h352M304 128l128 128-128 128");
        public static SvgIcon ArrowUp { get; } = new("arrow-up", "M256 432V80M128 208L256 80l128 128");
        public static SvgIcon Brush { get; } = new("brush", "M400 64L224 288M224 288c-64 0-96 48-96 96s-32 64-64 64c96 32 192 0 192-96z");
        public static SvgIcon ChartLineStacked { get; } = new("chart-line-stacked", "M64 64v384h384M112 352l96-96 80 64 128-160M112 272l96-64 80 32 128-96");
        public static SvgIcon Check { get; } = new("check", "M80 272l112 112 240-256");
        public static SvgIcon CheckCircle { get; } = new("check-circle", $"<circle cx=\"256\" cy=\"256\" r=\"200\" {Stroke}/><path d=\"M160 264l64 64 128-144\" {Stroke}/>");
        public static SvgIcon CheckboxChecked { get; } = new("checkbox-checked", "M80 80h352v352H80zM144 264l80 80 144-160");
        public static SvgIcon ChevronDown { get; } = new("chevron-down", "M128 192l128 128 128-128");
        public static SvgIcon ChevronUp { get; } = new("chevron-up", "M128 320l128-128 128 128");
        public static SvgIcon ClockArrowRotate { get; } = new("clock-arrow-rotate", "M96 256a160 160 0 1 0 48-112M96 96v96h96M256 160v96l64 64");
        public static SvgIcon Cloud { get; } = new("cloud", "M144 384a96 96 0 0 1 0-192 128 128 0 0 1 240 32 80 80 0 0 1 0 160z");
        public static SvgIcon Copy { get; } = new("copy", "M176 176h256v256H176zM336 176V80H80v256h96");
        public static SvgIcon Download { get; } = new("download", "M256 64v288M144 240l112 112 112-112M80 432h352");
        public static SvgIcon EditAnnotations { get; } = new("edit-annotations", "M80 96h352v240H224l-96 80v-80H80z");
        public static SvgIcon Envelope { get; } = new("envelope", "M64 112h384v288H64zM64 112l192 160 192-160");
        public static SvgIcon ExclamationCircle { get; } = new("exclamation-circle", $"<circle cx=\"256\" cy=\"256\" r=\"200\" {Stroke}/><path d=\"M256 144v144M256 360v8\" {Stroke}/>");
        public static SvgIcon Eye { get; } = new("eye", $"<path d=\"M32 256s80-144 224-144 224 144 224 144-80 144-224 144S32 256 32 256z\" {Stroke}/><circle cx=\"256\" cy=\"256\" r=\"64\" {Stroke}/>");
        public static SvgIcon FileImage { get; } = new("file-image", "M112 48h192l96 96v320H112zM160 400l64-96 48 64 32-32 48 64z");
        public static SvgIcon FileZip { get; } = new("file-zip", "M112 48h192l96 96v320H112zM240 48v48M272 96v48M240 144v48M256 240v64");
        public static SvgIcon Gear { get; } = new("gear", $"<circle cx=\"256\" cy=\"256\" r=\"64\" {Stroke}/><path d=\"M256 48v64M256 400v64M48 256h64M400 256h64M109 109l45 45M358 358l45 45M109 403l45-45M358 154l45-45\" {Stroke}/>");
        public static SvgIcon Globe { get; } = new("globe", $"<circle cx=\"256\" cy=\"256\" r=\"200\" {Stroke}/><path d=\"M56 256h400M256 56c-96 112-96 288 0 400M256 56c96 112 96 288 0 400\" {Stroke}/>");
        public static SvgIcon Group { get; } = new("group", $"<circle cx=\"176\" cy=\"176\" r=\"64\" {Stroke}/><circle cx=\"352\" cy=\"192\" r=\"48\" {Stroke}/><path d=\"M64 432c0-96 64-144 112-144s112 48 112 144M304 304c64 0 144 32 144 128\" {Stroke}/>");
        public static SvgIcon Home { get; } = new("home", "M64 256L256 80l192 176M112 224v224h288V224");
        public static SvgIcon InfoCircle { get; } = new("info-circle", $"<circle cx=\"256\" cy=\"256\" r=\"200\" {Stroke}/><path d=\"M256 240v128M256 152v8\" {Stroke}/>");
        public static SvgIcon Link { get; } = new("link", "M224 288l64-64M192 224l-64 64a64 64 0 0 0 96 96l64-64M320 288l64-64a64 64 0 0 0-96-96l-64 64");
        public static SvgIcon Menu { get; } = new("menu", "M64 128h384M64 256h384M64 384h384");
        public static SvgIcon Mobile { get; } = new("mobile", "M160 48h192v416H160zM240 400h32");
        public static SvgIcon Pencil { get; } = new("pencil", "M352 64l96 96-256 256H96v-96zM304 112l96 96");
        public static SvgIcon Plus { get; } = new("plus", "M256 80v352M80 256h352");
        public static SvgIcon PlusCircle { get; } = new("plus-circle", $"<circle cx=\"256\" cy=\"256\" r=\"200\" {Stroke}/><path d=\"M256 160v192M160 256h192\" {Stroke}/>");
        public static SvgIcon QrCode { get; } = new("qr-code", "M80 80h128v128H80zM304 80h128v128H304zM80 304h128v128H80zM304 304h48v48h-48zM384 384h48v48h-48z");
        public static SvgIcon QrCodeScanner { get; } = new("qr-code-scanner", "M64 160V64h96M352 64h96v96M448 352v96h-96M160 448H64v-96M64 256h384");
        public static SvgIcon QuestionCircle { get; } = Letter("question-circle", "?");
        public static SvgIcon Save { get; } = new("save", "M80 80h288l64 64v288H80zM160 80v112h176V80M160 432V304h192v128");
        public static SvgIcon ToggleFullScreenMode { get; } = new("toggle-full-screen-mode", "M64 192V64h128M320 64h128v128M448 320v128H320M192 448H64V320");
        public static SvgIcon Trash { get; } = new("trash", "M80 128h352M192 128V80h128v48M128 128l32 320h192l32-320");
        public static SvgIcon Unlink { get; } = new("unlink", "M192 224l-64 64a64 64 0 0 0 96 96l64-64M320 288l64-64a64 64 0 0 0-96-96l-64 64M96 96l64 64M352 352l64 64");
        public static SvgIcon Upload { get; } = new("upload", "M256 352V64M144 176L256 64l112 112M80 432h352");
        public static SvgIcon WarningCircle { get; } = Letter("warning-circle", "!");
        public static SvgIcon WarningTriangle { get; } = new("warning-triangle", "M256 64L32 448h448zM256 192v128M256 384v8");
        public static SvgIcon X { get; } = new("x", "M112 112l288 288M400 112L112 400");
    }
}
