/*
 * Hosted service that, on start, registers an EndpointsConfigChangeHandler built from the shared
 * Config with the VideoSystemReader and then starts the reader. On stop it stops the reader.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConferenceControl.Models.Config;

namespace DorviLia.ConferenceControl.EndpointsManagement
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    public class VideoSystemsReaderService : IHostedService
    {
        VideoSystemReader VideoSystemReader;
        Config Config;
        private readonly ILogger<VideoSystemsReaderService> _logger;
        public VideoSystemsReaderService(VideoSystemReader videoSystemReader, Config config, ILogger<VideoSystemsReaderService> logger)
        {
            VideoSystemReader = videoSystemReader;
            Config = config;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Registering before Start means the handler is attached before the reader begins
                // running.
                VideoSystemReader.AddChangeHandler(new EndpointsConfigChangeHandler(Config));
                VideoSystemReader.Start();
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                // A startup failure is logged and swallowed, so the host keeps starting even
                // though the reader may not be running. StopAsync still calls Stop in that case.
                _logger.JalviviaError($"Could not start Video systems reader service {e}");
                return Task.CompletedTask;
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            VideoSystemReader.Stop();
            return Task.CompletedTask;
        }
    }
}
