/*
 * Runs as a hosted background loop. Every ten minutes it fetches archive rows newer than the
 * legacy repository's cursor, deserializes each row's JSON content, and passes the batch to the
 * report repository. An exception in one pass is logged, and the loop goes on to the next pass.
 * The hosted service is built once, so its injected legacy repository, and the modified-date
 * cursor that AllNewRows advances, lasts for the whole process, and each pass sees only rows
 * modified after the previous one.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.MeetingReports.Models;

namespace DorviLia.MeetingReports;

public class MeetingReportsWorker : BackgroundService
{
    private readonly ILogger<MeetingReportsWorker> _logger;
    private readonly IRepositoryLegacy _legacyRepository;
    private readonly IRepositoryMeetingReports _meetingRepository;

    /// <summary>
    /// Used only for the log message after extraction; the cursor that limits each fetch is kept
    /// inside the legacy repository.
    /// </summary>
    private DateTime _lastLegacyExtractedDateTime;
    /// <summary>
    /// 10 minutes is 600 seconds between passes, counted from the end of one pass.
    /// </summary>
    private double _workerLoopWaitInSeconds = TimeSpan.FromMinutes(10).TotalSeconds;

    // ReSharper disable once BadAccessorAccessibility.Global
    public MeetingReportsWorker(IRepositoryLegacy legacyRepository, IRepositoryMeetingReports meetingRepository,
        ILogger<MeetingReportsWorker> logger)
    {
        _legacyRepository = legacyRepository;
        _meetingRepository = meetingRepository;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The token is checked only between passes; a running MigrateData call is not interrupted.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                MigrateData();
            }
            catch (Exception exception)
            {
                _logger.JalviviaError(exception, $"Error when moving data. {exception.Message}");
            }

            await Task.Delay(TimeSpan.FromSeconds(_workerLoopWaitInSeconds),
                    stoppingToken)
                .IgnoreExceptions();
        }
    }

    // Exposed for build tests 
    internal void MigrateData()
    {
        var stopWatch = new Stopwatch();
        _logger.JalviviaInformation($"MeetingsReportsWorker running at: {DateTime.UtcNow}");
        stopWatch.Reset();
        List<LegacyArchiveContent> legacyContentRowsItems = ExtractDataFromLegacy();

        // When nothing new was fetched, the report repository is not called.
        if (legacyContentRowsItems.Count > 0)
        {
            stopWatch.Start();
            InsertRowsIntoMeetingTables(legacyContentRowsItems);
            stopWatch.Stop();

            _logger.JalviviaInformation(
                $"Time elapsed: Meeting reports, inserts: {stopWatch.Elapsed:mm\\:ss\\.ff}");
        }
    }

    private void InsertRowsIntoMeetingTables(List<LegacyArchiveContent> legacyContentRowsItems)
    {
        _meetingRepository.UpdateMeetingTable(legacyContentRowsItems);
    }

    private List<LegacyArchiveContent> ExtractDataFromLegacy()
    {
        var stopWatch = new Stopwatch();
        stopWatch.Start();
        var legacyArchives = _legacyRepository.AllNewRows();
        List<LegacyArchiveContent> deserializedArchivesList = new();
        if (legacyArchives != null && legacyArchives.Any())
        {
            // Deserialize json into calendarParsed(CalendarItem)	
            foreach (var item in legacyArchives)
            {
                if (item?.Content != null)
                {
                    // The archive row's Content column holds JSON that becomes a
                    // LegacyArchiveContent; rows with null content, or whose JSON gives null, are
                    // left out of the batch.
                    var calendarParsed = JsonConvert.DeserializeObject<LegacyArchiveContent?>(item?.Content);
                    // get metadata and json strings that we need from legacy archiver.
                    if (calendarParsed != null)
                    {
                        // The archive row's hash, path and dates overwrite any values of the same
                        // name that came from the JSON.
                        calendarParsed.Hash = item?.Hash;
                        calendarParsed.FullPath = item?.Fullpath;
                        calendarParsed.Created = item?.Created ?? default;
                        calendarParsed.Modified = item?.Modified ?? default;
                        deserializedArchivesList.Add(calendarParsed);
                    }
                }
            }

            // Takes the maximum over all fetched rows, including those left out of the batch.
            _lastLegacyExtractedDateTime = legacyArchives.Max(archive => archive.Modified);
            _logger.JalviviaDebug(
                $"Extracted: {deserializedArchivesList?.Count} row(s) from LegacyArchive. Latest modified is {_lastLegacyExtractedDateTime}");
            _logger.JalviviaInformation($"Time: {stopWatch.Elapsed:mm\\:ss\\.ff}");
        }
        else
        {
            _logger.JalviviaInformation($"No new lines in database");
        }


        return deserializedArchivesList;
    }
}
