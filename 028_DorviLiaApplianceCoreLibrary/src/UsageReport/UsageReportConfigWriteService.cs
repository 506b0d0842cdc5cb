using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using static DorviLia.Appliance.Core.Library.UsageReport.UsageTracker;

namespace DorviLia.Appliance.Core.Library.UsageReport;
public class UsageReportConfigWriteService : BackgroundService
{
    private UsageReportConfigValuesGenerator _generator;
    private UsageReportRepository _repository;
    private ILogger<UsageReportConfigWriteService> _logger;


    private readonly TimeSpan _saveInterval;

    public UsageReportConfigWriteService(UsageReportConfigValuesGenerator usageReportConfigValuesGenerator, UsageReportRepository repository, ILogger<UsageReportConfigWriteService> logger)
    {
        _generator = usageReportConfigValuesGenerator;
        _repository = repository;
        _logger = logger;

        _saveInterval = TimeSpan.FromHours(1);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(_saveInterval, stoppingToken).IgnoreExceptions();
            if (stoppingToken.IsCancellationRequested) { return; }
            try
            {
                var items = _generator.Generate();
                _repository.WriteBatch(items);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Failed to write usage reports from config. {ex.Message}");
                continue;
            }
        }
    }
}
