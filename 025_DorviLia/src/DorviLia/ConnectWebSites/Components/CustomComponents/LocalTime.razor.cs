/*
 * Shows a timestamp in the browser's time zone. The first render outputs an empty div. After it,
 * the component asks JavaScript for the zone id, converts the UTC instant, formats and upper-cases
 * it, and writes the text into the div through a "setText" call. If the zone lookup fails, it
 * falls back to UTC.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Components.CustomComponents;

public class LocalTime : ComponentBase
{
    [Inject] private IJSRuntime JsRuntime { get; set; }

    [Parameter] public DateTimeOffset? Time { get; set; }
    [Parameter] public string FormatSpecifier { get; set; } = "hh:mm tt";

    [Inject] private ILogger<LocalTime> _logger { get; set; }

    /// <summary>
    /// Null until the first-render conversion runs, so the div starts out empty.
    /// </summary>
    private string _browserTimeFormatted;
    /// <summary>
    /// Captured on render so setText can target this exact element.
    /// </summary>
    private ElementReference _timeEl;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "data-testid", "local-time");
        __builder.AddElementReferenceCapture(2, (ElementReference element) => { _timeEl = element; });
        __builder.AddContent(3, _browserTimeFormatted);
        __builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The conversion runs only once, so later changes to Time or FormatSpecifier do not update
        // the displayed text.
        if (firstRender)
        {
            try
            {
                if (Time != null)
                {
                    var browserTimeZone = await GetBrowserTime();
                    // Any exception here or below is swallowed by the empty catch, and the div
                    // keeps its previous text.
                    var convertedTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(Time.Value.UtcDateTime, browserTimeZone);
                    
                    // For example, 14:05 with "hh:mm tt" under an English culture gives "02:05
                    // PM"; ToUpper turns a lower-case designator into the same form.
                    _browserTimeFormatted = convertedTime.ToString(FormatSpecifier).ToUpper();

                    // Changing the field after render does not re-render on its own, so the text
                    // is pushed directly; the field keeps it for any later render.
                    await JsRuntime.InvokeVoidAsync("setText", _timeEl, _browserTimeFormatted);
                }
            }
            catch {}
        }

        await base.OnAfterRenderAsync(firstRender);
    }

    private async Task<string> GetBrowserTime()
    {
        try
        {
            var browserTimeZone = await JsRuntime.InvokeAsync<string>("getBrowserTimeZone");
            return browserTimeZone;
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning($"Failed to get browser time zone, {ex.Message}");
            // Returning the UTC id makes the conversion leave the time in UTC.
            return TimeZoneInfo.Utc.Id;
        }
    }
}
