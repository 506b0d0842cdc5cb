// Replacement of BlazorDownloadFile, which NuGet does not serve here: only what DorviLia calls
// (AddBlazorDownloadFile), registering the service that hands bytes to the browser as a file download.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BlazorDownloadFile
{
    public interface IBlazorDownloadFileService
    {
        ValueTask DownloadFile(string fileName, byte[] bytes, string contentType);
    }

    internal class BlazorDownloadFileService : IBlazorDownloadFileService
    {
        private readonly IJSRuntime _jsRuntime;

        public BlazorDownloadFileService(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        public async ValueTask DownloadFile(string fileName, byte[] bytes, string contentType)
        {
            var module = await _jsRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/BlazorDownloadFile/downloadFile.js");
            await module.InvokeVoidAsync("downloadFile", fileName, Convert.ToBase64String(bytes), contentType);
        }
    }

    public static class BlazorDownloadFileServiceCollectionExtensions
    {
        public static IServiceCollection AddBlazorDownloadFile(this IServiceCollection services, ServiceLifetime lifetime = ServiceLifetime.Scoped)
        {
            services.Add(new ServiceDescriptor(typeof(IBlazorDownloadFileService), typeof(BlazorDownloadFileService), lifetime));
            return services;
        }
    }
}
