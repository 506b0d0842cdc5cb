/*
 * Caches the dashboard data: calendar sync iteration metrics for Join and JoinById, calendar sync
 * statuses, meeting processing times, join-by-id errors and a merged list of device errors. Every
 * public getter first calls RefreshDataIfNeeded, which re-reads all sources together at most once
 * per ten seconds and then swaps the cached lists. The room configuration comes from the saved
 * config on first use and is replaced whenever OnConfigDeployed fires. Device error rows are
 * matched to enabled rooms in that configuration, and rows with no matching room are dropped.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Transactions;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Humanizer;
using Microsoft.Extensions.Primitives;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Services;
using static System.Net.Mime.MediaTypeNames;

namespace DorviLia.ConfigV2.Helpers;

public class DashboardDataCache : IDisposable
{
    private FullConfig? _fullConfig;
    private readonly IConfigV2RepoService _configRepo;
    private readonly ConfigNotificationService _configNotificationService;
    private readonly IDashboardMetricsRepository _dashboardMetricsRepository;
    private readonly StatusDataManager _statusDataManager;
    private readonly IEndpointStatusRepository _endpointStatusRepository;
    /// <summary>
    /// Only calendar sync failures use this threshold: a device is reported after three or more
    /// consecutive failed results.
    /// </summary>
    private readonly int _consecutiveCalendarSyncFailuresThreshold = 3;
    /// <summary>
    /// How far back most status reads look from the refresh time, so old health checks stop showing
    /// as current errors.
    /// </summary>
    private readonly TimeSpan _dataMaxAge = TimeSpan.FromMinutes(10);

    private readonly System.Threading.Lock _refreshDataLock = new ();
    /// <summary>
    /// MinValue makes the first getter call always refresh.
    /// </summary>
    private DateTime _lastDataFetched = DateTime.MinValue;
    private readonly TimeSpan _dataCacheTime = TimeSpan.FromSeconds(10);
    /// <summary>
    /// These lists hold the last refreshed snapshot. A refresh replaces them with new lists and
    /// never changes them in place.
    /// </summary>
    private List<CalendarSyncIterationMetricsViewModel> _joinCalendarSyncIterationMetrics = new ();
    private List<CalendarSyncIterationMetricsViewModel> _joinByIdCalendarSyncIterationMetrics = new ();
    private List<CalendarSyncStatus> _calendarSyncStatuses = new ();
    private List<MeetingJbidProcessingTimeViewModel> _meetingProcessingTimes = new ();
    private List<JoinByIdError> _joinByIdErrors = new ();
    private List<DeviceErrorViewModel> _deviceErrors = new ();

    public DashboardDataCache(IConfigV2RepoService configRepo,
        ConfigNotificationService configNotificationService,
        IDashboardMetricsRepository dashboardMetricsRepository,
        StatusDataManager statusDataManager,
        IEndpointStatusRepository endpointStatusRepository)
    {
        _configRepo = configRepo;
        _configNotificationService = configNotificationService;
        _dashboardMetricsRepository = dashboardMetricsRepository;
        _statusDataManager = statusDataManager;
        _endpointStatusRepository = endpointStatusRepository;
        // A deployed config replaces the cached one. Dispose must run to detach this handler.
        _configNotificationService.OnConfigDeployed += OnConfigDeployed;
    }

    public void Dispose()
    {
        _configNotificationService.OnConfigDeployed -= OnConfigDeployed;
    }

    /// <summary>
    /// Overwrites any config loaded from the repository, so later room lookups use the newly
    /// deployed video systems.
    /// </summary>
    private void OnConfigDeployed(FullConfig config)
    {
        _fullConfig = config;
    }

    /// <summary>
    /// Getters can return data up to ten seconds old. They hand out the cache's own list, so a
    /// caller that changes it changes what other callers see until the next refresh.
    /// </summary>
    public async Task<List<CalendarSyncIterationMetricsViewModel>> GetJoinCalendarSyncIterationMetrics()
    {
        await RefreshDataIfNeeded();
        return _joinCalendarSyncIterationMetrics;
    }

    public async Task<List<CalendarSyncIterationMetricsViewModel>> GetJoinByIdCalendarSyncIterationMetrics()
    {
        await RefreshDataIfNeeded();
        return _joinByIdCalendarSyncIterationMetrics;
    }

    public async Task<List<CalendarSyncStatus>> GetCalendarSyncStatuses()
    {
        await RefreshDataIfNeeded();
        return _calendarSyncStatuses;
    }

    public async Task<List<MeetingJbidProcessingTimeViewModel>> GetMeetingProcessingTimes()
    {
        await RefreshDataIfNeeded();
        return _meetingProcessingTimes;
    }

    public async Task<List<JoinByIdError>> GetJoinByIdErrors()
    {
        await RefreshDataIfNeeded();
        return _joinByIdErrors;
    }

    public async Task<List<DeviceErrorViewModel>> GetDeviceErrors()
    {
        await RefreshDataIfNeeded();
        return _deviceErrors;
    }

    /// <summary>
    /// Loads the config only while none is held. Once set, only a deployment replaces it. A null
    /// result from the repository leads to another attempt on the next refresh.
    /// </summary>
    private async Task EnsureFullConfigIsLoaded()
    {
        if (_fullConfig != null) 
            return;
        
        _fullConfig = await _configRepo.GetSavedConfig();
    }

    private async Task RefreshDataIfNeeded()
    {
        // Fast check without the lock, so calls within the cache window return at once.
        if (_lastDataFetched.Add(_dataCacheTime) > DateTime.UtcNow) 
            return;
        
        // Runs before taking the lock, because a System.Threading.Lock scope cannot be held across
        // an await.
        await EnsureFullConfigIsLoaded();
        
        using (_refreshDataLock.EnterScope())
        {
            // Checked again inside the lock because another caller may have finished a refresh
            // while this one waited.
            if (_lastDataFetched.Add(_dataCacheTime) > DateTime.UtcNow) 
                return;

            // Cutoff for the reads below. A refresh at 12:00 UTC ignores status data older than
            // 11:50.
            var dataMaxAge = DateTime.UtcNow.Add(-1 * _dataMaxAge);
            // All results go into locals first and reach the fields only after every read
            // succeeds. If a read throws, the old snapshot and _lastDataFetched stay as they were,
            // so the next call tries again.
            var deviceErrors = GetDeviceErrors(dataMaxAge);
            var joinCalendarSyncIterationMetrics = _dashboardMetricsRepository.GetRecentCalendarSyncIterationMetrics(CalendarSyncApplication.Join).Select(x => new CalendarSyncIterationMetricsViewModel(x)).ToList();
            RemoveIncompleteIterationMetrics(joinCalendarSyncIterationMetrics);
            var joinByIdCalendarSyncIterationMetrics = _dashboardMetricsRepository.GetRecentCalendarSyncIterationMetrics(CalendarSyncApplication.JoinById).Select(x => new CalendarSyncIterationMetricsViewModel(x)).ToList();
            RemoveIncompleteIterationMetrics(joinByIdCalendarSyncIterationMetrics);
            var calendarSyncStatuses = _dashboardMetricsRepository.GetRecentCalendarSyncStatusesWithFailures();
            var meetingProcessingTimes = _dashboardMetricsRepository.GetRecentMeetingJbidDurations(dataMaxAge).Select(x => new MeetingJbidProcessingTimeViewModel(x)).ToList();
            var joinByIdErrors = _dashboardMetricsRepository.GetJoinByIdErrors();

            _joinCalendarSyncIterationMetrics = joinCalendarSyncIterationMetrics;
            _joinByIdCalendarSyncIterationMetrics = joinByIdCalendarSyncIterationMetrics;
            _calendarSyncStatuses = calendarSyncStatuses;
            _meetingProcessingTimes = meetingProcessingTimes;
            _joinByIdErrors = joinByIdErrors;
            _deviceErrors = deviceErrors;
            
            // Stamped after the reads, so the ten-second window counts from the end of the
            // refresh.
            _lastDataFetched = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Keeps the iteration with the latest StartTime even without an EndTime, since it may still be
    /// running, and removes every other entry lacking an EndTime. Example: starts at 10:00 (ended),
    /// 10:05 (open) and 10:10 (open) leave 10:00 and 10:10.
    /// </summary>
    private void RemoveIncompleteIterationMetrics(List<CalendarSyncIterationMetricsViewModel> calendarSyncIterationMetrics)
    {
        if (!calendarSyncIterationMetrics.Any())
            return;

        var latest = calendarSyncIterationMetrics.OrderBy(x => x.StartTime).LastOrDefault();
        var incomplete = calendarSyncIterationMetrics.Where(x => !x.EndTime.HasValue && x != latest);
        calendarSyncIterationMetrics.RemoveAll(x => incomplete.Contains(x));
    }

    /// <summary>
    /// Appends error groups in a fixed order. Subscription failures have no age limit and
    /// connection failures look back twelve hours, not ten minutes.
    /// </summary>
    private List<DeviceErrorViewModel> GetDeviceErrors(DateTime dataMaxAge)
    {
        var results = new List<DeviceErrorViewModel>();

        results.AddRange(GetOBTPFailures(dataMaxAge));
        results.AddRange(GetCalendarSyncFailures(dataMaxAge));
        results.AddRange(GetCalendarSubscriptionFailures());
        results.AddRange(GetConnectionFailures(DateTime.UtcNow.AddHours(-12)));
        results.AddRange(GetEWSEmulatorAuthFailures(dataMaxAge));
        results.AddRange(GetMissingEWSEmulatorHeartbeats());

        return results;
    }

    /// <summary>
    /// A device counts as failed when its latest value equals "False", compared without regard to
    /// case.
    /// </summary>
    private List<DeviceErrorViewModel> GetOBTPFailures(DateTime dataMaxAge)
    {
        var statuses = _statusDataManager.GetLatestStatusData(EndpointHealthCheckKeys.ObtpSuccess, dataMaxAge);
        var statusData = statuses.Where(x => x.EventValue.EqualsIgnoreCase(false.ToString())).ToList();

        return FilterAndConvert("OBTP", statusData);
    }

    private List<DeviceErrorViewModel> GetCalendarSyncFailures(DateTime dataMaxAge)
    {
        var statuses = _statusDataManager.GetLatestStatusData(EndpointHealthCheckKeys.CalendarConnectionSuccess, dataMaxAge);
        // Example: two consecutive failures are not shown yet, but a third makes the device
        // appear.
        var statusData = statuses.Where(x => x.EventValue.EqualsIgnoreCase(false.ToString()) && x.Occurrences >= _consecutiveCalendarSyncFailuresThreshold).ToList();

        return FilterAndConvert("Calendar Sync", statusData);
    }

    private List<DeviceErrorViewModel> GetCalendarSubscriptionFailures()
    {
        // The DateTime.MinValue cutoff keeps a failed subscription visible however old its last
        // status is.
        var statuses = _statusDataManager.GetLatestStatusData(EndpointHealthCheckKeys.CalendarSubscriptionSuccess, DateTime.MinValue);
        var statusData = statuses.Where(x => x.EventValue.EqualsIgnoreCase(false.ToString())).ToList();

        return FilterAndConvert("Calendar Subscription", statusData);
    }
    
    private List<DeviceErrorViewModel> GetConnectionFailures(DateTime dataMaxAge)
    {
        // Reads endpoint status rows from the last twelve hours, computed here, and keeps those
        // whose Connected value is false.
        var statuses = _endpointStatusRepository.GetAllStatusValues(EndpointStatusKeys.Connected, DateTime.UtcNow.AddHours(-12));
        var statusData = statuses.Where(x => x.StatusValue.EqualsIgnoreCase(false.ToString())).ToList();

        return FilterAndConvert("Unable to connect", statusData);
    }
    
    private List<DeviceErrorViewModel> GetEWSEmulatorAuthFailures(DateTime dataMaxAge)
    {
        var statuses = _statusDataManager.GetLatestStatusData(EndpointHealthCheckKeys.EwsAuthSuccess, dataMaxAge);
        var statusData = statuses.Where(x => x.EventValue.EqualsIgnoreCase(false.ToString())).ToList();

        return FilterAndConvert("Authentication failure", statusData, "Check EWS password or macro on the device");
    }
    
    /// <summary>
    /// Reports devices that have sent no EWS authentication status in the last 30 minutes.
    /// </summary>
    private List<DeviceErrorViewModel> GetMissingEWSEmulatorHeartbeats()
    {
        var timeout = TimeSpan.FromMinutes(30);
        var statusData = _statusDataManager.GetLatestStatusDataForMissingUpdates(EndpointHealthCheckKeys.EwsAuthSuccess, DateTime.UtcNow.Add(-1 * timeout));
        // FilterAndConvert sets ErrorTime to the last report, so the message must be built from it
        // before ErrorTime is replaced with the current time.
        var results = FilterAndConvert("Device stopped fetching meetings", statusData);
        foreach (var result in results)
        {
            result.ConsecutiveFailures = 1;
            result.ErrorMessage = $"Last request from device was {result.ErrorTime.Humanize()}";
            result.ErrorTime = DateTime.UtcNow;
        }

        return results;
    }

    /// <summary>
    /// Prefers the room name and falls back to the address. The result is null when no room was
    /// found, which makes FilterAndConvert skip the entry.
    /// </summary>
    private string GetRoomNameOrAddress(VideoSystemVM? videoSystem)
    {
        return !string.IsNullOrEmpty(videoSystem?.RoomName) ? videoSystem.RoomName : videoSystem?.RoomAddress;
    }
    
    /// <summary>
    /// Matches the address without regard to case. A missing config, no match or a disabled room
    /// all give null.
    /// </summary>
    private VideoSystemVM? GetRoomWithRoomAddress(string roomAddress)
    {
        return _fullConfig?.VideoSystems.FirstOrDefault(x => x.RoomAddress.EqualsIgnoreCase(roomAddress)) is { Enabled: true } room ? room : null;
    }
    
    private VideoSystemVM? GetRoomWithVideoSystemId(string videoSystemId)
    {
        return _fullConfig?.VideoSystems.FirstOrDefault(x => x.UniqueId.EqualsIgnoreCase(videoSystemId)) is { Enabled: true } room ? room : null;
    }

    /// <summary>
    /// Resolves each status key to a display name. "Batch" stays as is, a key containing "@" is
    /// treated as a room address and any other key as a video system id. A passed errorMessage
    /// replaces the status's own message.
    /// </summary>
    private List<DeviceErrorViewModel> FilterAndConvert(string errorType, List<StatusData> statusData, string errorMessage = null)
    {
        var results = new List<DeviceErrorViewModel>();
        
        foreach (var status in statusData)
        {
            string roomString;
            // Batch entries skip the room lookup, so they are kept even when no room matches.
            if (status.EventKey == "Batch")
                roomString = status.EventKey;
            else if (status.EventKey.Contains("@"))
            {
                var room = GetRoomWithRoomAddress(status.EventKey);
                roomString = GetRoomNameOrAddress(room);
            }
            else
            {
                var room = GetRoomWithVideoSystemId(status.EventKey);
                roomString = GetRoomNameOrAddress(room);
            }

            // Drops statuses for unknown or disabled rooms, and for rooms with neither a name nor
            // an address.
            if (roomString == null)
                continue;

            results.Add(new()
            {
                Name = roomString,
                ErrorType = errorType,
                ConsecutiveFailures = status.Occurrences,
                ErrorMessage = errorMessage ?? status.EventMessage,
                ErrorTime = status.LastOccurrence
            });
        }
        
        return results;
    }
    
    /// <summary>
    /// Endpoint rows carry no failure count, so each one is shown as one failure with a fixed
    /// message and its DateUpdated time.
    /// </summary>
    private List<DeviceErrorViewModel> FilterAndConvert(string errorType, List<EndpointStatusRow> statusData)
    {
        var results = new List<DeviceErrorViewModel>();
        
        foreach (var status in statusData)
        {
            var room = GetRoomWithVideoSystemId(status.VideosystemId);
            if (room == null)
                continue;

            results.Add(new()
            {
                Name = GetRoomNameOrAddress(room),
                ErrorType = errorType,
                ConsecutiveFailures = 1,
                ErrorMessage = "Unable to connect, will stop trying for a while",
                ErrorTime = status.DateUpdated
            });
        }
        
        return results;
    }
}
