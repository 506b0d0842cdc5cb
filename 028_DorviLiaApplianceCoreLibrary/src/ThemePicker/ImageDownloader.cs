/*
 * Fetches the raw bytes at a URL through a client from the injected factory, sending a
 * browser-style User-Agent and giving up after thirty seconds.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.Appliance.Core.Library.ThemePicker
{
    public class ImageDownloader : IImageDownloader
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public ImageDownloader(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public async Task<byte[]> DownloadImage(string url)
        {
            using var client = _httpClientFactory.CreateClient();

            CancellationTokenSource cst = new CancellationTokenSource(TimeSpan.FromSeconds(30)); //30 sec timeout on really long downloads

            // The header goes on this client's own defaults, and the factory hands out a new
            // client per call, so it does not pile up across downloads.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/137.0.0.0 Safari/537.36");

            // The token covers the whole request including the body read, so a slow download
            // throws a cancellation exception rather than returning partial bytes.
            return await client.GetByteArrayAsync(url, cst.Token);
        }
    }
}
