/*
 * Runs in the background and, once an API key is set, sends the stored usage rows from earlier
 * days through the wrapper about every 24 hours, then deletes them from the repository. Rows
 * fetched in a pass are deleted whether or not the upload succeeded, and failures are logged so
 * the loop keeps running.
 */
namespace DorviLia.Appliance.Core.Library.UsageReport;

using Deployer.Configbot;
using ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.DalroTra.Models;

public class UsageReportUploadService : BackgroundService
{
    private IGatsbyWrapper _gatsbyWrapper;
    private UsageReportRepository _usageReportRepository;
    private ILogger<UsageReportUploadService> _logger;
    private readonly TimeSpan _uploadInterval;

    public UsageReportUploadService(
        IGatsbyWrapper gatsbyWrapper,
        UsageReportRepository usageReportRepository,
        ILogger<UsageReportUploadService> logger)
    {
        _gatsbyWrapper = gatsbyWrapper;
        _usageReportRepository = usageReportRepository;
        _logger = logger;
        _uploadInterval = TimeSpan.FromHours(24);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while(!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Without an API key nothing is fetched; the check repeats every minute until a
                // key is present.
                if (String.IsNullOrEmpty(_gatsbyWrapper.APIKey))
                {
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).IgnoreExceptions();
                    continue;
                }

                var usageReport = _usageReportRepository.GetUsageReportsToSend();
                try
                {
                    UploadUsageReports(usageReport);
                }
                catch (Exception ex)
                {
                    _logger.JalviviaError(ex, $"Failed to upload usage report. {ex.Message}");
                }

                // Deletion sits outside the inner try, so a failed upload still removes the
                // fetched rows.
                _usageReportRepository.DeleteUsageReports(usageReport);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Failed to fetch or delete usage report. {ex.Message}");
            }

            await Task.Delay(_uploadInterval, stoppingToken).IgnoreExceptions();
        }
    }

    private void UploadUsageReports(List<UsageReportRow> usageReports)
    {
        // An empty list sends nothing and logs nothing.
        if (!usageReports.Any())
        {
            return;
        }

        _logger.JalviviaInformation($"Sending usage report with {usageReports.Count} items");

        // Each item carries the row's Modified time, not its Created time.
        _gatsbyWrapper.SendUsageReports(usageReports.Select(x => new UsageReportItem(x.Key, x.Value, x.ValueType, x.Modified)).ToList());
    }
}
