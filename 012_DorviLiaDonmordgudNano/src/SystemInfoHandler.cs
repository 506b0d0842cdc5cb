/*
 * Periodically gathers host, network, version, CPU, OS and database details for this appliance
 * into a cached ApplianceModel and writes a snapshot of it to the appliances repository, purging
 * that repository no more than once per 15 minutes. Start must run first: it creates both caches,
 * performs an initial collection and save, attaches to a PerformanceinfoCollector whose samples
 * append CPU and RAM load items to the cache, and only then resumes the worker. Each worker pass
 * purges if due, refreshes static details if due, sets state and debug flags, and saves. A second
 * cache, DonmordgudMetadata, mirrors selected fields plus cloud properties under its own lock.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.DonMordgud;
using DorviLia.Appliance.Core.Library.Extensions;
using DorviLia.Appliance.Core.Library.Models.Appliances;
using DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles;
using DorviLia.Appliance.Core.Library.Models.Appliances.Donmordgudstates;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Appliance.Core.Library.SystemDiagnostics;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using ApplianceModel = DorviLia.Appliance.Core.Library.Models.Appliances.Appliance;

namespace DorviLia.DonmordgudNano;

public class SystemInfoHandler : RunAsThread, IDisposable
{
    /// <summary>
    /// Kept so Start can build the performance collector with the same factory.
    /// </summary>
    private readonly ILoggerFactory? _loggerFactory;
    /// <summary>
    /// Created in Start and refreshed in CollectStaticinfo_ifTimeForIt, both under
    /// _cachedDonmordgudmetadataLOCKER.
    /// </summary>
    private DonmordgudMetadata? _cachedDonmordgudmetadata;
    private readonly object _cachedDonmordgudmetadataLOCKER = new();
    /// <summary>
    /// The record that Save snapshots; the collector's event handler also appends to its Loadinfo,
    /// so Loadinfo changes happen under _cache_dataToStore_LOCKER.
    /// </summary>
    private ApplianceModel? _cache_dataToStore;
    private readonly object _cache_dataToStore_LOCKER = new();

    private AppliancesRepository? _dbRepository;

    /// <summary>
    /// After each purge attempt the next one is scheduled this many minutes ahead.
    /// </summary>
    private readonly int _purgeIntervallInminutes = 15;
    private readonly int _refetchIntervalInMinutes = 5;
    private PerformanceinfoCollector? _perfCollector;

    /// <summary>
    /// Both start at DateTime.MinValue, so the first check of each is due at once: Start collects
    /// static info immediately and the first worker pass purges.
    /// </summary>
    private DateTime _earliestNextPurge;
    private DateTime _earliestNextFetchOfStaticinfo;

    public SystemInfoHandler(IDbConnectionFactory? dbConnectionFactory, ILoggerFactory loggerFactory) : base(loggerFactory.CreateLogger<SystemInfoHandler>(), "ApplianceinfoHandler", 15, false, true, true)
    {
        // The repository is built from this factory here, so a null factory is rejected instead of
        // producing a handler with nowhere to save.
        if (dbConnectionFactory == null)
        {
            throw new Exception("The database-connectionfactory was null. There is no point in creating an applianceinfohandler that shall not report anywhere.");
        }

        _dbRepository = new AppliancesRepository(dbConnectionFactory, loggerFactory.CreateLogger<AppliancesRepository>());
        _loggerFactory = loggerFactory;
    }

    public void Start(CancellationToken cancellationtoken)
    {
        // Both caches must exist before CollectStaticinfo_ifTimeForIt and Save, which dereference
        // them.
        lock (_cache_dataToStore_LOCKER)
        {
            _cache_dataToStore = new ApplianceModel();
        }

        lock (_cachedDonmordgudmetadataLOCKER)
        {
            _cachedDonmordgudmetadata = new DonmordgudMetadata
                                        {
                                            Applianceinfo = new(),
                                            Cloudinfo = new()
                                        };
        }

        // _earliestNextFetchOfStaticinfo is still DateTime.MinValue on the first Start, so this
        // collection runs and the initial save carries host details.
        CollectStaticinfo_ifTimeForIt();
        Save(); // saving values fetched now feels useful!

        // The collector is wired after the static collection, so MachineName is already set when
        // the first sample's load item copies it; removing before adding keeps the handler
        // attached at most once.
        _perfCollector = new PerformanceinfoCollector(_loggerFactory, 15);
        _perfCollector.NewDataitem -= Collector_NewDataitem;
        _perfCollector.NewDataitem += Collector_NewDataitem;
        _perfCollector.Start(cancellationtoken);

        // Resume comes last so the worker never runs against caches that have not been created.
        Resume(); // start the worker-logic
    }

    public void Stop()
    {
        Suspend(); // stop the worker-logic
    }

    /// <summary>
    /// Static info is collected before UpdateDmgState and GetDebugModeStatus, so the metadata cache
    /// receives the DmgState and DebugMode values from the previous pass, or the defaults on the
    /// first one.
    /// </summary>
    protected override void WorkerLoop()
    {
        Database_purgeIfTimeforit();

        CollectStaticinfo_ifTimeForIt();
        UpdateDmgState();

        GetDebugModeStatus();

        Save();
    }

    private void GetDebugModeStatus()
    {
        _cache_dataToStore.DebugMode = Core.Library.Appliance.Basic.IsInDebug();
    }

    private void UpdateDmgState()
    {
        // Set on each worker pass; the initial save in Start runs before any pass and so stores
        // the model's default state.
        _cache_dataToStore.DmgState = DonmordgudStateEnum.SENDING;
    }

    /// <summary>
    /// Snapshots the cache and hands it to the repository, keeping lock hold times short so
    /// collector events are not blocked by database work.
    /// </summary>
    private void Save()
    {
        lock (_cache_dataToStore_LOCKER)
        {
            _cache_dataToStore.Loadinfo_PURGE(5);
        }

        if (_dbRepository is not null)
        {
            ApplianceModel? clone = null;
            // Cloning and clearing Loadinfo under one lock means samples arriving afterwards are
            // kept for the next save.
            lock (_cache_dataToStore_LOCKER)
            {
                clone = _cache_dataToStore.Clone();
                _cache_dataToStore.Loadinfo.Clear();
            }

            // Runs outside the lock so a slow database write does not stall the collector's event
            // handler.
            Database_save(clone);
        }
    }

    /// <summary>
    /// Stops the performance collector and drops the reference so it is not stopped twice.
    /// </summary>
    protected override void InnerTermination()
    {
        if (_perfCollector is not null)
        {
            _perfCollector.Stop();
            _perfCollector = null;
        }
    }

    private void Collector_NewDataitem(object? sender, PerformanceStatClass newPerformanceData)
    {
        try
        {
            // Detaching while a sample is processed means samples raised meanwhile are not
            // delivered to this handler; the finally block reattaches it even when processing
            // throws.
            _perfCollector.NewDataitem -= Collector_NewDataitem;

            lock (_cache_dataToStore_LOCKER)
            {
                _cache_dataToStore.Loadinfo.Add(new LoadinfoItem
                                                {
                                                    CPU_usage_percentage = newPerformanceData.Cpu_usagePercent,
                                                    Machine_name = _cache_dataToStore.MachineName,
                                                    RAM_usage_percentage = newPerformanceData.Memory_usagePercent,
                                                    Snapshot_time = newPerformanceData.Timestamp
                                                }); // these are the cloud-specific fields
            }

            // Total RAM is refreshed from every sample, not on the five-minute static-info
            // schedule.
            CollectStaticinfo_RAM(newPerformanceData);
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning(e, $"Failed with '{e.Message}'.");
        }
        finally
        {
            _perfCollector.NewDataitem += Collector_NewDataitem;
        }
    }

    private void Database_save(ApplianceModel? dataToStore)
    {
        if (_dbRepository is not null)
        {
            try
            {
                // Errors are logged and swallowed so a failed write does not end the pass; the
                // load items in this snapshot were already cleared from the cache and are not
                // resent.
                _dbRepository.Save(dataToStore, false);
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to save applianceinfo to the database.");
            }
        }
    }

    private void Database_purgeIfTimeforit()
    {
        if (_dbRepository is not null)
        {
            try
            {
                if (DateTime.UtcNow >= _earliestNextPurge)
                {
                    _dbRepository.Purge();
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to purge the appliances-tables.");
            }
            finally
            {
                // Rescheduling sits in finally so a throwing purge is not retried on every pass,
                // only after the next interval; for example a failed attempt at time t is next
                // tried at t + 15 minutes.
                if (DateTime.UtcNow >= _earliestNextPurge)
                {
                    _earliestNextPurge = DateTime.UtcNow.AddMinutes(_purgeIntervallInminutes);
                }
            }
        }
    }

    /// <summary>
    /// Each source is read in its own try block, so one failure leaves the other fields at their
    /// previous values; the next-fetch time is advanced even if every read failed.
    /// </summary>
    private void CollectStaticinfo_ifTimeForIt()
    {
        if (DateTime.UtcNow >= _earliestNextFetchOfStaticinfo)
        {
            _cache_dataToStore.MachineName = NetworkHelper.GetHostname();

            try
            {
                _cache_dataToStore.DorviliaVersion = Appliance.Core.Library.Deployer.Configbot.VersionFile.CurrentPatchVersion.FullVersionString;
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to get appliance version number.");
            }

            try
            {
                var networkInfo = NetworkHelper.GetNetworkinfo_IPv4OrIPv6();
                _cache_dataToStore.MacAddress = networkInfo.PhysicalMacAddress;
                _cache_dataToStore.IpAddress = NetworkHelper.GetMyIpAddress();
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to get network info.");
            }

            try
            {
                _cache_dataToStore.Appliancetype = SystemHelper.CurrentAppliance_TYPE;
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to get appliancetype from the local file that is expected to always exist at this stage.");
            }

            try
            {
                _cache_dataToStore.Roles = SystemHelper.CurrentAppliance_ROLES.ToList();
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to get current roles.");
            }

            // Reset to an empty value on every refresh; the metadata copy below picks up this same
            // value.
            _cache_dataToStore.Services = new();

            try
            {
                var cpuinfo = LinuxCpuinfoHelper.GetCpuinfo_fromfilesystem();
                _cache_dataToStore.TotalProcessors = cpuinfo.Total_numberOfProcessors;
                _cache_dataToStore.TotalCores = cpuinfo.Total_numberOfCores;
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to get cpuinfo.");
            }

            try
            {
                _cache_dataToStore.OsVersion = LinuxOsinfoHelper.GetOsinfo_fromFilesystem();
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to get version info for the operating system (OS).");
            }

            try
            {
                // When no bootstrap is available the address is set to a marker string and the
                // database is reported as not running here.
                var localbootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;
                if (localbootstrap is not null)
                {
                    _cache_dataToStore.DatabaseContext!.FullAddress = $"{localbootstrap.DatabaseHostname}:{localbootstrap.DatabasePort}";
                    var isLocalhostDatabase = !localbootstrap.IsDatabaseExternal;
                    _cache_dataToStore.DatabaseContext!.IsRunningHere = isLocalhostDatabase;
                }
                else
                {
                    _cache_dataToStore.DatabaseContext!.FullAddress = "FAILED-TO-READ-BOOTSTRAP-FILE";
                    _cache_dataToStore.DatabaseContext!.IsRunningHere = false;
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to get database info from the bootstrap file.");
            }

            lock (_cachedDonmordgudmetadataLOCKER)
            {
                try
                {
                    // A failure anywhere in this block stops copying the remaining fields, so the
                    // metadata can be left partly refreshed until the next interval.
                    _cachedDonmordgudmetadata.ApplianceRoles = SystemHelper.CurrentAppliance_ROLES.ToList();
                    _cachedDonmordgudmetadata.DmgState = _cache_dataToStore.DmgState;
                    _cachedDonmordgudmetadata.DebugMode = _cache_dataToStore.DebugMode;

                    var cloudpropertiesFile = Appliance.Core.Library.ApplianceSetup.Configfiles.CloudpropertiesFilehandler.GetReadonlyfilehandler_andReadfileNow(); // this must be fetched as late as possible since it may not be available first in the booting process (this is ok)
                    _cachedDonmordgudmetadata.Cloudinfo.Platform = cloudpropertiesFile.PLATFORM.ToString();
                    _cachedDonmordgudmetadata.Cloudinfo.MachineId = cloudpropertiesFile.AZ_CLOUD_ID;
                    // The previous capacity is passed only so a change can be logged.
                    _cachedDonmordgudmetadata.Cloudinfo.MaximumCallCapacity = MyMaxCallCapacity(_cachedDonmordgudmetadata.Cloudinfo.MaximumCallCapacity, cloudpropertiesFile.AZ_MACHINE_PROFILE_MAX_CALLS, _cache_dataToStore?.TotalCores);

                    _cachedDonmordgudmetadata.Applianceinfo.Appliancetype = Convert.ToInt32(SystemHelper.CurrentAppliance_TYPE);
                    _cachedDonmordgudmetadata.Applianceinfo.AppliancetypeName = SystemHelper.CurrentAppliance_TYPE.ToString();

                    _cachedDonmordgudmetadata.Applianceinfo.IpAddress = _cache_dataToStore.IpAddress;
                    _cachedDonmordgudmetadata.Applianceinfo.IpAddressPublic = cloudpropertiesFile.PUBLIC_IP;
                    _cachedDonmordgudmetadata.Applianceinfo.MacAddress = _cache_dataToStore.MacAddress;
                    // The hostname is queried again here rather than copied from the cache.
                    _cachedDonmordgudmetadata.Applianceinfo.MachineName = NetworkHelper.GetHostname();
                    _cachedDonmordgudmetadata.Applianceinfo.DorviliaVersion = _cache_dataToStore.DorviliaVersion;

                    _cachedDonmordgudmetadata.Applianceinfo.TotalCores = _cache_dataToStore.TotalCores;
                    _cachedDonmordgudmetadata.Applianceinfo.TotalProcessors = _cache_dataToStore.TotalProcessors;

                    _cachedDonmordgudmetadata.Applianceinfo.Services = _cache_dataToStore.Services;
                }
                catch (Exception e)
                {
                    _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to set cached donmordgud metadata.");
                }
            }

            _earliestNextFetchOfStaticinfo = DateTime.UtcNow.AddMinutes(_refetchIntervalInMinutes);
        }
    }

    /// <summary>
    /// Returns null for every appliance type except DNGD. For DNGD a positive cloud-file value
    /// wins; otherwise 2 when the core count is unknown, else half the cores rounded down.
    /// </summary>
    private int? MyMaxCallCapacity(int? previousValue, int maxCallsFromCloudenviorment, int? totalCoresOnMachine)
    {
        int? newValue;
        if (SystemHelper.CurrentAppliance_TYPE == ApplianceTypeEnum.DNGD)
        {
            // first we set a safety fallback so it does not return NULL here, but it is amybe override in the next step:
            newValue = 0;

            // try to fetch the value from the cloudenviorment file first:
            if (maxCallsFromCloudenviorment > 0)
            {
                newValue = maxCallsFromCloudenviorment;
                if (newValue != previousValue)
                {
                    _logger.JalviviaDebug($"MAX CALLS CHANGED; {previousValue} => {newValue} due to cloudenvironment file.");
                }
            }
            else
            {
                if (totalCoresOnMachine is null)
                {
                    newValue = 2;
                    if (newValue != previousValue)
                    {
                        _logger.JalviviaInformation($"MAX CALLS CHANGED; {previousValue} => {newValue} due to info about totalcores on machine was NULL, so using a hard-coded value.");
                    }
                }
                else
                {
                    // Example: 7 cores gives 7 / 2f = 3.5, floored to 3; a single core gives 0.
                    newValue = Convert.ToInt32(Math.Floor(totalCoresOnMachine.Value / 2f));
                    if (newValue != previousValue)
                    {
                        _logger.JalviviaInformation($"MAX CALLS CHANGED; {previousValue} => {newValue}, calculated from total CPU-cores which is {totalCoresOnMachine}.");
                    }
                }
            }

            return newValue;
        }

        newValue = null;
        return newValue;
    }

    private void CollectStaticinfo_RAM(PerformanceStatClass? newPerformanceData)
    {
        try
        {
            // A missing sample or non-positive total clears TotalRamGb to null instead of keeping
            // an old value.
            if (newPerformanceData is not null && newPerformanceData.Memory_totalMb > 0)
            {
                // Divides by 1000, not 1024: 16000 Mb becomes 16.0.
                _cache_dataToStore.TotalRamGb = newPerformanceData.Memory_totalMb / 1000d; // we get Mb but we want Gb - and we don't mind the decimals
            }
            else
            {
                _cache_dataToStore.TotalRamGb = null;
            }
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning(e, $"Failed with '{e.Message}', when trying to get total amount of RAM.");
        }
    }
}
