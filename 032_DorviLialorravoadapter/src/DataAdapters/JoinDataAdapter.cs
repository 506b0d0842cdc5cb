/*
 * Polls the data fetcher every second for Cisco endpoint EndpointSensorData records and inserts
 * each one into synergyjoin.sensordata. The timer callback runs StartDataFetchingLoop only while
 * _fetchingLoopIsFinished is true. The pass clears the flag, awaits the fetch and saves the
 * records one after another. It sets the flag again whether it finishes, returns empty or throws.
 * Each insert opens its own connection, and a failed insert is logged without stopping the
 * remaining records.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using System.Threading;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Deployer.Configbot;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravoadapter.DataPipes;
using DorviLia.lorravoadapter.Models;

using static DorviLia.lorravoadapter.Models.LorraVoReadyData;

namespace DorviLia.lorravoadapter.DataAdapters;

public class JoinDataAdapter : IDisposable
{
    private readonly ILogger<JoinDataAdapter> _logger;
    const string _adapterName = "Join";
    List<ProviderKind> _providerKindsOfInterest;
    List<EventKind> _eventKindsOfInterest;
    int _repeatIntervalMilliSec = 1000;
    private Timer _timerWorker;

    private readonly IDbConnectionFactory _dbConnectionFactory;
    private readonly IDataFetching _dataFetching;
    private string _softwareVersion;

    private bool _fetchingLoopIsFinished;

    public JoinDataAdapter(
        IDbConnectionFactory dbConnectionFactory,
        IDataFetching dataFetching,
        ILogger<JoinDataAdapter> logger)
    {
        _providerKindsOfInterest = new List<ProviderKind> { ProviderKind.CiscoEndpoint };
        _eventKindsOfInterest = new List<EventKind> { EventKind.EndpointSensorData };

        _dbConnectionFactory = dbConnectionFactory;
        _dataFetching = dataFetching;
        _softwareVersion = VersionFile.CurrentPatchVersion.FullVersionString;

        _logger = logger;
    }

    private async Task StartDataFetchingLoop()
    {
        try
        {
            _fetchingLoopIsFinished = false;
            // Requests at most 10000 records per pass.
            List<LorraVoReadyData>? data = await _dataFetching.Fetch(_adapterName, _softwareVersion, _providerKindsOfInterest, _eventKindsOfInterest, 10000);

            if (data != null && data.Count > 0)
            {
                _logger.JalviviaInformation($"Fetching data from Events collector (LorraVo), found {data.Count} objects.");
            }

            // An empty or null result ends the pass and reopens the flag for the next tick.
            if (data == null || data.Count < 1)
            {
                _fetchingLoopIsFinished = true;
                return;
            }

            foreach (LorraVoReadyData d in data)
            {
                if (d.readydataDeserialized != null)
                {
                    // Inserts are awaited in sequence, so the flag stays false until the whole
                    // batch is written. A record of another type fails the cast and ends the pass
                    // through the catch below.
                    await SaveToJoinSensorDataTable((SensorDataExtended)d.readydataDeserialized);
                }
            }

            _fetchingLoopIsFinished = true;
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Join Event data adapter could not fetch data, {ex}");
            _fetchingLoopIsFinished = true;
        }
    }

    private async Task SaveToJoinSensorDataTable(SensorDataExtended data)
    {
        try
        {
            using (IDbConnection conn = _dbConnectionFactory.GetDbConnection())
            {
                // With ON CONFLICT DO NOTHING, a row that violates a unique constraint is skipped
                // instead of raising an error.
                string sql = $"""
                    INSERT INTO synergyjoin.sensordata(sensorid, sensortime, sensortype, value, calendarid, scheduledmeetingid, created, valuekind)
                                                        VALUES(@sensorId, @sensorTime, @sensorType, @value, @calendarId, @scheduledmeetingId, @created, @valueKind)
                                                        ON CONFLICT DO NOTHING;
                    """;

                // Marks the sensor time as UTC without shifting its value, so the time is stored
                // exactly as received.
                data.SensorTime = DateTime.SpecifyKind(data.SensorTime, DateTimeKind.Utc);
                DateTime now = DateTime.UtcNow;
                now = DateTime.SpecifyKind(now, DateTimeKind.Utc);
                // The created column holds the insert time, not the sensor time.
                await conn.ExecuteAsync(sql, new
                {

                    sensorId = data.SensorId,
                    sensorTime = data.SensorTime,
                    sensorType = data.SensorType,
                    value = data.Value,
                    calendarId = data.CalendarId,
                    scheduledMeetingId = data.ScheduledMeetingId,
                    created = now,
                    valueKind = data.ValueKind
                });
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Could not save sensor data, {ex}");
        }
    }

    private void FetchData()
    {
        _fetchingLoopIsFinished = true;
        // The callback is an async lambda, so the timer does not wait for the pass. Only the flag
        // decides whether a tick starts a new pass.
        _timerWorker = new Timer(async state =>
        {
            if (_fetchingLoopIsFinished)
            {
                await StartDataFetchingLoop();
            }
        },
        null,
        0, //due
        _repeatIntervalMilliSec); //periodic
    }

    public void Run()
    {
        FetchData();
    }

    public void Dispose()
    {
        if (_timerWorker != null)
        {
            // Only stops further ticks. The timer exists only after Run has been called.
            _timerWorker.Dispose();
        }
    }
}
