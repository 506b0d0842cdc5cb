/*
 * Pairs a Cisco endpoints listener with its processor and runs them as one receiver. Start and
 * Stop each await the listener first and then the processor, log the outcome and set IsRunning.
 * Any exception is caught and logged, not passed on, so callers learn of a failure only through
 * IsRunning and the log.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Listeners;
using DorviLia.lorravo.Processors;
using System;
using System.Threading.Tasks;

namespace DorviLia.lorravo.Receivers
{
    using Config = DorviLia.lorravo.ConfigManagement.Config;
    public class CiscoEndpointsReceiver : IReceiver
    {
        public IListener Listener { get; set; }
        public IProcessor Processor { get; set; }
        public bool IsRunning { get; set; }

        private readonly ILogger<CiscoEndpointsReceiver> _logger;
        private Config Config { get; }

        public CiscoEndpointsReceiver( CiscoEndpointsListener listener, CiscoEndpointsProcessor processor, IConfig<Config> config, ILogger<CiscoEndpointsReceiver> logger )
        {
            Listener = listener;
            Processor = processor;
            // The injected IConfig<Config> is cast to the concrete Config, so any other
            // implementation throws InvalidCastException at construction.
            Config = (Config)config;
            _logger = logger;
        }

        /// <summary>
        /// Start the Cisco endpoints receiver.
        /// </summary>
        public async Task Start()
        {
            try
            {
                // If the listener throws, the processor is never started and control goes straight
                // to the catch, leaving IsRunning false.
                await Listener.Start();
                await Processor.Start();
                IsRunning = true;
                _logger.JalviviaInformation( "Cisco end-points receiver is started" );
            }
            catch ( Exception e )
            {
                _logger.JalviviaError( $"Cisco end-points receiver is not properly started, {e}" );
                IsRunning = false;
            }
        }

        /// <summary>
        /// Stop the Cisco endpoints receiver.
        /// </summary>
        public async Task Stop()
        {
            try
            {
                await Listener.Stop();
                await Processor.Stop();
                IsRunning = false;
                _logger.JalviviaInformation( "CiscoEnpointReceiver is stopped" );
            }
            catch ( Exception e )
            {
                _logger.JalviviaError( $"CiscoEnpointReceiver is not properly stopped, {e}" );
                // A failed stop leaves IsRunning true, even when the listener stopped and only the
                // processor failed.
                IsRunning = true;
            }
        }
    }
}
