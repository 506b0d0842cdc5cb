/*
 * Turns whichever image input is supplied into one data URI string for the markup, and recomputes
 * it each time parameters are set. A non-empty string wins over a byte array, which wins over a
 * bitmap; the inputs that lose are ignored.
 */
using Microsoft.AspNetCore.Components;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Helpers.Images;

namespace DorviLia.BlazorComponentLibrary.Components
{
    public partial class VeldelorImg : ComponentBase
    {
        [Parameter]
        public string ImageDataString { get; set; }

        [Parameter]
        public byte[] ImageByteArray { get; set; }

        [Parameter]
        public SKBitmap ImageBitmap { get; set; }

        [Parameter]
        public string Classes { get; set; } = "";
        [Parameter]
        public string Alt { get; set; } = "";
        [Parameter]
        public string DataTestId { get; set; } = "";

        private string _fullDataString = "";

        protected override void OnParametersSet()
        {
            if (!string.IsNullOrEmpty(ImageDataString))
            {
                // A string starting with "data" is used as it is; any other, e.g. "abc", becomes
                // "data:application/octet-stream;base64,abc", so it must already be base64.
                _fullDataString = ImageDataString.StartsWith("data")
                    ? ImageDataString
                    : "data:application/octet-stream;base64," + ImageDataString;
            }
            else if (ImageByteArray != null)
            {
                _fullDataString = SkiaBitmapExtensions.ToDataUri(ImageByteArray);
            }
            else if (ImageBitmap is not null)
            {
                // A bitmap is encoded as PNG at quality 100.
                _fullDataString = ImageBitmap.ToDataUri(SKEncodedImageFormat.Png, 100);
            }
            else
            {
                // Resetting to empty clears an image left over from an earlier parameter set.
                _fullDataString = "";
            }

            base.OnParametersSet();
        }
    }
}
