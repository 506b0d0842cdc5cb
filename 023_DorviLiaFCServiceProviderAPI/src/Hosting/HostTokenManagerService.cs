using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.FC.ServiceProviderAPI.Hosting
{
    /// <summary>
    /// StartAsync and StopAsync do nothing. The service exists to share one cancellation source and
    /// the args across the host.
    /// </summary>
    public class HostTokenManagerService : IHostedService, IDisposable
    {

        private CancellationTokenSource GenericHostCancelTokenSource;


        /// <summary>
        /// Null until SetArgs is called.
        /// </summary>
        private string[] Args;
        private bool disposedValue;

        public HostTokenManagerService()
        {
            GenericHostCancelTokenSource = new CancellationTokenSource();
        }

        public CancellationToken GetGenericHostCancelToken()
        {
            return GenericHostCancelTokenSource.Token;
        }
        /// <summary>
        /// Returns the same source as GetGenericHostCancelTokenSource. Cancelling it cancels every
        /// token from GetGenericHostCancelToken.
        /// </summary>
        public CancellationTokenSource GetCancellationTokenSource()
        {
            return GenericHostCancelTokenSource;
        }

        public void SetArgs(string[] args)
        {
            Args = args;
        }
        public string[] GetArgs()
        {
            return Args;
        }

        public CancellationTokenSource GetGenericHostCancelTokenSource()
        {
            return GenericHostCancelTokenSource;
        }

        public Task StartAsync(CancellationToken token)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken token)
        {
            return Task.CompletedTask;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
