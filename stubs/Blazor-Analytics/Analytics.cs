// Replacement of Blazor-Analytics (namespace Blazor.Analytics), which NuGet does not serve here: only what DorviLia
// calls. AddGoogleAnalytics names the measurement id; TrackEvent sends the event to Google Analytics through gtag,
// which the script loads on first use.
using Blazor.Analytics;
using Microsoft.JSInterop;

namespace Blazor.Analytics
{
    public interface IAnalytics
    {
        Task TrackEvent(string eventName);
    }

    internal class GoogleAnalyticsStrategy : IAnalytics
    {
        private readonly IJSRuntime _jsRuntime;
        private readonly string _measurementId;

        public GoogleAnalyticsStrategy(IJSRuntime jsRuntime, string measurementId)
        {
            _jsRuntime = jsRuntime;
            _measurementId = measurementId;
        }

        public async Task TrackEvent(string eventName)
        {
            var module = await _jsRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Blazor.Analytics/analytics.js");
            await module.InvokeVoidAsync("trackEvent", _measurementId, eventName);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AnalyticsServiceCollectionExtensions
    {
        public static IServiceCollection AddGoogleAnalytics(this IServiceCollection services, string measurementId)
        {
            services.AddScoped<IAnalytics>(sp => new GoogleAnalyticsStrategy(sp.GetRequiredService<IJSRuntime>(), measurementId));
            return services;
        }
    }
}
