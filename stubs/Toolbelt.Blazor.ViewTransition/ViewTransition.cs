// Replacement of Toolbelt.Blazor.ViewTransition, which NuGet does not serve here: only what DorviLia calls.
// BeginAsync starts the browser's view transition (document.startViewTransition) and EndAsync lets it
// finish once the page has rendered its new state.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Toolbelt.Blazor.ViewTransition;

namespace Toolbelt.Blazor.ViewTransition
{
    public interface IViewTransition
    {
        ValueTask BeginAsync();
        ValueTask EndAsync();
    }

    internal class ViewTransitionService : IViewTransition, IAsyncDisposable
    {
        private readonly IJSRuntime _jsRuntime;
        private IJSObjectReference _module;

        public ViewTransitionService(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        public async ValueTask BeginAsync()
        {
            var module = await GetModuleAsync();
            await module.InvokeVoidAsync("begin");
        }

        public async ValueTask EndAsync()
        {
            var module = await GetModuleAsync();
            await module.InvokeVoidAsync("end");
        }

        private async ValueTask<IJSObjectReference> GetModuleAsync()
        {
            return _module ??= await _jsRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Toolbelt.Blazor.ViewTransition/viewTransition.js");
        }

        public async ValueTask DisposeAsync()
        {
            if (_module != null)
            {
                try { await _module.DisposeAsync(); } catch (JSDisconnectedException) { }
            }
        }
    }
}

namespace Toolbelt.Blazor.Extensions.DependencyInjection
{
    public static class ViewTransitionServiceCollectionExtensions
    {
        public static IServiceCollection AddViewTransition(this IServiceCollection services)
        {
            services.AddScoped<IViewTransition, ViewTransitionService>();
            return services;
        }
    }
}
