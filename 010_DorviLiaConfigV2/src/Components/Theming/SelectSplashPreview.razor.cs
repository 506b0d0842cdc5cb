/*
 * Renders the fixed content of the meeting-selection splash screen: a heading with an instruction
 * line, then an inline SVG icon. Both are emitted as raw markup constants. The component holds no
 * state and sets no colors of its own. The text therefore takes the color and font size of its
 * container, such as the div that SaveSuccess styles with ColorStyle and font-size: 60%.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DorviLia.ConfigV2.Components.Theming;

[Authorize(Policy = "ConfigAccess")]
public class SelectSplashPreview : ComponentBase
{
    /// <summary>
    /// Sizes are in em, so they scale with the parent's font size. Inside SaveSuccess's 60%
    /// container, the 2.25em heading comes out at 2.25 × 0.6 = 1.35 times the outer font size, and
    /// the 1.25em paragraph at 0.75 times.
    /// </summary>
    private const string TextMarkup =
        "<div class=\"splashscreen-text-container\"><h1 style=\"font-size: 2.25em; font-weight: 700; margin-bottom: 0.75em;\" data-testid=\"heading-3\">Select the meeting you want to join</h1>\n  <p style=\"font-size: 1.25em;\" data-testid=\"paragraph-3\">Use your mobile phone to select the meeting you would like to connect to</p></div>\n";

    /// <summary>
    /// The icon is sized 15em square, so it shrinks and grows with the text. The 1080 × 1080
    /// viewBox, with preserveAspectRatio xMidYMid meet, scales the drawing uniformly to fit that
    /// square and centres it.
    /// </summary>
    private const string IconMarkup =
        "<svg style=\"height: 15em; width: 15em;\" id=\"Layer_1\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 1080 1080\" preserveAspectRatio=\"xMidYMid meet\" data-testid=\"svg-3\"><path class=\"cls-1\" d=\"M671.16,722.36c-3.1-1.58-6.89-.35-8.47,2.75l-.39.76c-14.27,27.99-29.02,56.93-50.28,66.91-24.73,11.62-36.91,22.09-43.450,37.35l-15.75,36.76-175.59-75.27c6.99-20.54,5.74-43.89-3.9-74.65-11.61-37.06-27.1-99.93-33.15-134.54-5.6-32.05-.63-48.87,3.76-63.72,3.23-10.94,6.29-21.28,4.57-35.19-3.61-29.19-.11-49.35,9.6-55.31,6.7-4.12,17.74-1.43,31.07,7.56,33.72,22.74,37.5,70.02,27.22,94.01l-1.63,3.82,2.86,3.01c9.68,10.17,14.96,31.21,12.5,41.3l-1.06,4.35,3.76,2.43c68.39,44.230,86.66,96.54,57.47,164.63-1.37,3.2.11,6.9,3.31,8.27,3.19,1.37,6.9-.11,8.27-3.31,31.1-72.55,11.88-130.78-58.76-177.9,1.41-14.02-4.43-33.47-13.7-45.35,10.08-28.84,4.42-80.34-33.19-105.7-22.64-15.26-36.81-12.7-44.7-7.85-14.52,8.91-19.89,32.28-15.52,67.59,1.4,11.31-1.05,19.59-4.15,30.08-4.54,15.37-10.19,34.5-4.09,69.46,6.12,35.04,21.79,98.66,33.54,136.14,10.57,33.74,8.58,53.03,4.33,65.92l-6.85-2.94c-2.8-1.21-5.91-1.24-8.74-.11-2.83,1.13-5.05,3.3-6.25,6.11l-43.93,102.49c-2.48,5.79.21,12.51,6,15l225.97,96.86h0c1.45.62,2.97.93,4.5.93,1.44,0,2.87-.27,4.25-.82,2.83-1.13,5.05-3.3,6.26-6.11l43.93-102.49c1.2-2.8,1.24-5.91.11-8.74-1.13-2.83-3.3-5.06-6.1-6.26l-20.37-8.73,15.76-36.76c5.25-12.25,15.34-20.63,37.23-30.91,25.16-11.82,40.91-42.72,56.15-72.59l.39-.76c1.58-3.1.35-6.89-2.75-8.47ZM578.73,891.7l-43.01,100.33-223.81-95.94,43.01-100.33,198.72,85.19s0,0,0,0,0,0,0,0l25.07,10.75Z\"></path>\n  <path class=\"cls-1\" d=\"M735.49,75h-255.24c-25.12,0-45.57,20.44-45.57,45.57v298.7c0,3.48,2.82,6.3,6.3,6.3s6.3-2.82,6.3-6.3V120.57c0-18.18,14.79-32.97,32.97-32.97h255.24c18.18,0,32.97,14.79,32.97,32.97v532.33c0,18.18-14.79,32.97-32.97,32.97h-183.25c-3.48,0-6.3,2.82-6.3,6.3s2.82,6.3,6.3,6.3h183.25c25.12,0,45.57-20.44,45.57-45.57V120.57c0-25.12-20.44-45.57-45.57-45.57Z\"></path>\n  <path class=\"cls-1\" d=\"M628.86,135.88c3.48,0,6.3-2.82,6.3-6.3s-2.82-6.3-6.3-6.3h-41.98c-3.48,0-6.3,2.82-6.3,6.3s2.82,6.3,6.3,6.3h41.98Z\"></path>\n  <path class=\"cls-1\" d=\"M530.47,292.66v198.83c0,8.91,7.25,16.16,16.16,16.16h120.38c8.91,0,16.16-7.25,16.16-16.16v-198.83c0-8.91-7.25-16.16-16.16-16.16h-120.38c-8.91,0-16.16,7.25-16.16,16.16ZM670.57,491.5c0,1.97-1.6,3.56-3.56,3.56h-120.38c-1.97,0-3.56-1.6-3.56-3.56v-166.91h127.51v166.91ZM670.57,292.66v19.33h-127.51v-19.33c0-1.97,1.6-3.56,3.56-3.56h120.38c1.97,0,3.56,1.6,3.56,3.56Z\"></path>\n  <path class=\"cls-1\" d=\"M559.59,369.94h77.67c3.48,0,6.3-2.82,6.3-6.3s-2.82-6.3-6.3-6.3h-77.67c-3.48,0-6.3,2.82-6.3,6.3s2.82,6.3,6.3,6.3Z\"></path>\n  <path class=\"cls-1\" d=\"M559.59,401.43h48.28c3.48,0,6.3-2.82,6.3-6.3s-2.82-6.3-6.3-6.3h-48.28c-3.48,0-6.3,2.82-6.3,6.3s2.82,6.3,6.3,6.3Z\"></path>\n  <path class=\"cls-1\" d=\"M559.59,432.91h48.28c3.48,0,6.3-2.82,6.3-6.3s-2.82-6.3-6.3-6.3h-48.28c-3.48,0-6.3,2.82-6.3,6.3s2.82,6.3,6.3,6.3Z\"></path></svg>";

    [Parameter]
    public bool ScaleDown { get; set; }

    /// <summary>
    /// Both constants are added as markup frames with fixed sequence numbers 0 and 1. Since their
    /// content never changes, later renders produce no DOM updates.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, TextMarkup);
        builder.AddMarkupContent(1, IconMarkup);
    }
}
