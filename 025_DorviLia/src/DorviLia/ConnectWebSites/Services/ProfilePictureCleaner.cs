/*
 * Runs the database clean-up of old profile pictures once a day in the 04 UTC hour, checking the
 * clock once a minute on a background task.
 */
using DorviLia.ConnectWebSites.Helpers;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Services;

/// <summary>
/// Cleans up old profile pictures from the DB
/// </summary>
public class ProfilePictureCleaner(
    IPictureDbHandler pictureDbHandler,
    ILogger<ProfilePictureCleaner> logger)
    : BackgroundService
{
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts at DateTime.MinValue, so the first check that falls in the 04 hour runs the job.
    /// </summary>
    private DateTime _lastRun;

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                // The six-hour gap keeps the minute-by-minute check from rerunning within the same
                // 04 hour. _lastRun is set only after a successful clean-up, so a failed run is
                // tried again a minute later.
                if (DateTime.UtcNow.Hour == 04 && DateTime.UtcNow - _lastRun > TimeSpan.FromHours(6))
                    try
                    {
                        logger.JalviviaInformation("Running profile picture cleaning job");

                        await pictureDbHandler.CleanUpOldPhotos();
                        _lastRun = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        logger.JalviviaError("Error running profile picture cleaning job: " + ex.Message);
                    }

                await Task.Delay(TimeSpan.FromMinutes(1), _cts.Token);
            }
        }, stoppingToken);

        return Task.CompletedTask;
    }
}
