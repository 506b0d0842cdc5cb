/*
 * Measures database round-trip latency once, when the host starts, and logs the result. StartAsync
 * awaits the whole measurement, so startup waits for it. The first call serves only as a warm-up,
 * and its result is discarded. Three further measured calls then produce the TimeSpan that is
 * logged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.DateAndTime;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database.Diagnostics;

// Service to run round-trip latency test to database at startup and log results
public class DatabaseDiagnostics : IHostedService
{
    private IDatabaseDiagnosticsRawSqlPart _databaseRaw;
    private readonly ILogger<DatabaseDiagnostics> _logger;

    public DatabaseDiagnostics(IDatabaseDiagnosticsRawSqlPart dbRaw, ILogger<DatabaseDiagnostics> logger)
    {
        _databaseRaw = dbRaw;
        _logger = logger;
    }
    
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await DoWork(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        private async Task DoWork(CancellationToken stoppingToken)
        {
          try
          {
            // warming up, roundtrip
            await StopWatchHelper.MeasureMultipleCallsCancellableAsync(_databaseRaw.DoRoundTripLatencyCall, 1, stoppingToken);

            // Passing stoppingToken lets cancellation of the startup token stop the measurement
            // partway through.
            TimeSpan avg_roundtripdbresult = await StopWatchHelper.MeasureMultipleCallsCancellableAsync(_databaseRaw.DoRoundTripLatencyCall, 3, stoppingToken);

            _logger.JalviviaInformation("Diagnostics DatabaseLatency; " + DatetimeStringHelper.TimespantoCompact(avg_roundtripdbresult, true));
          }
          catch (Exception e)
          {
            // Any failure, including cancellation, is caught and logged as a warning and is not
            // rethrown, so it does not fail StartAsync.
            _logger.JalviviaWarning(e, "Failed when trying to run database RTL statistics. Error message; '" + e.Message + "'");
          }
        }
}
