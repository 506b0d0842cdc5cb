/*
 * Imports the rows of a CSV payload as call-handling rooms and paired video systems, then merges
 * them into the JSON lists stored in the configuration database. Run takes the job and opens the
 * connection held in dbInternal. Each row with a valid alias becomes a room and, where the row
 * qualifies, a video system that shares the same GUID; endpoint connectivity can optionally be
 * checked. The new items are then matched against the stored lists, and both lists are written
 * back. Stored entries are found by IP address, serial number or alias, and are overwritten only
 * when the payload asks for updates. Every step is logged into a running text that becomes the
 * job's completion message.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library;
using DorviLia.Config.Library.Endpoints;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.JobSystem
{
    /// <summary>
    /// Per-run state lives in instance fields. dbInternal must be opened by Run before
    /// GetConfigRooms or SetRoomsEnabledIfExisting use it, and _sbRunningLog is cleared at the
    /// start of each run.
    /// </summary>
    public class RoomEndpointCsvImportJobHandler : IJobHandler
    {
        private readonly ILogger<RoomEndpointCsvImportJobHandler> _logger;
        private readonly IJobManager _jobManager;
        private readonly ICiscoEndpointReader _ciscoEndpointReader;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Connection opened in Run and read by the private config helpers; it is valid only
        /// between the Open and the Close inside Run.
        /// </summary>
        private System.Data.IDbConnection dbInternal;
        /// <summary>
        /// Accumulates every LogIt message for the current run; its text becomes the completion
        /// message passed to IJobManager.Complete.
        /// </summary>
        private StringBuilder _sbRunningLog = new StringBuilder();


        public RoomEndpointCsvImportJobHandler( IJobManager jobManager,
            ICiscoEndpointReader ciscoEndpointReader,
            IDbConnectionFactory dbConnectionFactory,
            ILogger<RoomEndpointCsvImportJobHandler> logger)
        {
            _jobManager = jobManager;
            _ciscoEndpointReader = ciscoEndpointReader;
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
        }

        /// <summary>
        /// Identifies this handler with CSV data-import jobs.
        /// </summary>
        public JobType JobType => JobType.DataImportCsv;

        /// <summary>
        /// Builds the room half of a row. The "r_" prefix plus the GUID shared with the row's video
        /// system lets the two be paired later by swapping the prefix. The address is lower-cased
        /// so that comparisons with stored rooms match regardless of CSV casing. vmrPool.Id is
        /// whatever Run resolved, and stays at its default when the row's pool id is unknown.
        /// </summary>
        internal RoomsViewModel ImportRowToRoom(RoomEndpointImportPayload.ImportRow importData, string uniqueId, IdAndName vmrPool)
        {
            RoomsViewModel room = new RoomsViewModel
            {
                UniqueId = "r_" + uniqueId,
                Name = importData.ExchangeName,
                Address = importData.ExchangeAlias.ToLower(),
                SensorIds = new List<string>(),
                Enabled = true,
                VmrPoolId = vmrPool.Id
            };

            return room;
        }

        /// <summary>
        /// Maps a CSV row to a video system. Returns null when the row describes a type "1"
        /// endpoint that lacks an IP address, username or password; the caller then keeps the room
        /// but adds no video system.
        /// </summary>
        internal VideoSystemViewModel? ImportRowToVideoSystem(RoomEndpointImportPayload.ImportRow importData, string uniqueId)
        {
            // Protocols
            // 1 - 'SIP',
            // 2 - 'MS SIP',
            // 3 - 'H323',
            // 4 - 'RTMP',
            // 5 - 'SDK'
            string protocol;
            // csv protocol
            switch (importData.Protocol.ToLower())
            {
                case "sip":
                    protocol = "1";
                    break;
                case "mssip":
                    protocol = "2";
                    break;
                case "h323":
                    protocol = "3";
                    break;
                case "rtmp":
                    protocol = "4";
                    break;

                default:
                    protocol = "5";
                    break;

            }

            string dialOption;
            // 1 ->    Meet by Alias
            // 2 ->   Meet by IP Address
            // 3 ->    Cisco CI Room Management
            // 4 ->    Meet By Polycom RealConnect
            if (importData.obtp)
            {
                dialOption = "1";
            }
            else if (importData.polycom)
            {
                dialOption = "4";
            }
            else //2 ->   Meet by IP Address
            {
                dialOption = "2"; // there is no "3"option from Cisco CSV - Edit Room page required
            }

            // Numeric EndpointType values 0, 1, 3, 4 and 5 pick a type; 2 and any other number
            // leave SDK, which lets SoftwareType decide below.
            EndpointTypes endpointType = EndpointTypes.SDK;
            if (importData.EndpointType == 0)
            {
                endpointType = EndpointTypes.Avaya;
            }
            else if (importData.EndpointType == 1)
            {
                endpointType = EndpointTypes.Cisco;
            }
            else if (importData.EndpointType == 3)
            {
                endpointType = EndpointTypes.Poly;
            }
            else if (importData.EndpointType == 4)
            {
                endpointType = EndpointTypes.NEC;
            }
            else if (importData.EndpointType == 5)
            {
                endpointType = EndpointTypes.Pexip;
            }
            //can derive cisco type from software type
            if (endpointType == EndpointTypes.SDK && !string.IsNullOrEmpty(importData.SoftwareType))
            {
                if (importData.SoftwareType.ToLower() == "tc")
                {
                    endpointType = EndpointTypes.Cisco;
                }
                else if (importData.SoftwareType.ToLower() == "ce")
                {
                    endpointType = EndpointTypes.NEC;
                }
            }

            //type    1 -> Supported    2 -> Alien    3 -> Android
            string type = "3"; //android
            // Example: EndpointType 3 gives Poly and type "2", while an unknown number with no
            // SoftwareType gives SDK and type "3".
            if (endpointType == EndpointTypes.Avaya || endpointType == EndpointTypes.Cisco || endpointType == EndpointTypes.NEC)
                type = "1";
            else if (endpointType == EndpointTypes.Poly)
                type = "2";

            // The credential checks cover the same three types that get type "1", which are the
            // ones later probed with username and password.
            if (endpointType == EndpointTypes.Avaya || endpointType == EndpointTypes.Cisco || endpointType == EndpointTypes.NEC)
            {
                if (string.IsNullOrEmpty(importData.SystemIPAddress))
                {
                    LogIt("Ignoring Cisco endpoint without IP");
                    return null;
                }
                if (string.IsNullOrEmpty(importData.SystemUsername))
                {
                    LogIt("Ignoring Cisco endpoint without username");
                    return null;
                }
                if (string.IsNullOrEmpty(importData.SystemPassword))
                {
                    LogIt("Ignoring Cisco endpoint without password");
                    return null;
                }
            }
            VideoSystemViewModel videoSystem = new VideoSystemViewModel
            {
                UniqueId = "v_" + uniqueId,
                Username = importData.SystemUsername,
                Password = EncryptionHelper.tryEncrypt(importData.SystemPassword),
                IPAddress = string.IsNullOrEmpty(importData.SystemIPAddress) ? string.Empty : ((importData.https) ? "https://" : "http://") + importData.SystemIPAddress,
                Enabled = false, //setting as false until system is checked
                Type = type,
                EndpointType = endpointType,
                Protocol = protocol,
                SoftwareVersion = string.Empty,
                SerialNumber = importData.SerialNumber,
                DialOption = dialOption,
                URI = importData.DialOutURI,
                Connected = importData.lastConnectionState,
                PreferredDialOutLocation = importData.Location,
                VideosystemMacros = new VideosystemMacros { AutoDial = false, ConnectControl = false, InRoomBooking = false }
            };

            return videoSystem;
        }

        internal bool UriIsValid(string alias)
        {
            string pattern = @"[a-z0-9\-_\.]+@[a-z0-9\-_\.]+\.[a-z0-9\-_\.]+";
            return Regex.IsMatch(alias, pattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Runs before any connectivity test: every type "1" system with an IP address is enabled,
        /// while the rest keep the false they were created with.
        /// </summary>
        internal void SetEnabledIfIpAddress(List<VideoSystemViewModel> videoSystems)
        {
            foreach (VideoSystemViewModel videoSystem in videoSystems.Where(v => !string.IsNullOrEmpty(v.IPAddress) && v.Type == "1"))
            {
                //If endpoint is supported
                videoSystem.Enabled = true;
            }
        }

        /// <summary>
        /// Overwrites Connected with the probe outcome. Version, serial number, capabilities and
        /// EndpointType change only when the reader returned system information, so a failed probe
        /// leaves the CSV values in place.
        /// </summary>
        internal void TestEndpointConnectivityAndUpdateVideoSystem(VideoSystemViewModel videoSystem, ProxyServerDetails videoSystemCheckProxy)
        {
            var connectivityCheckResult = CheckVideoSystemConnectivity(videoSystem, videoSystemCheckProxy);
            videoSystem.Connected = connectivityCheckResult.Success;
            if (connectivityCheckResult.SystemInformation != null)
            {
                //true for supported endpoints
                videoSystem.SoftwareVersion = connectivityCheckResult.SystemInformation.SoftwareVersion;
                videoSystem.SerialNumber = connectivityCheckResult.SystemInformation.SerialNumber;
                videoSystem.Capability.DHCP = connectivityCheckResult.SystemInformation.HasHttpFeedbackSlots;
                videoSystem.Capability.PeopleCount = connectivityCheckResult.SystemInformation.HasPeopleCountSensor;
                // EndpointType is recomputed from the reported version, which can differ from what
                // the CSV row implied.
                videoSystem.EndpointType = GetSoftwareType(connectivityCheckResult.SystemInformation.SoftwareVersion);//update endpoint type based off active endpoint
            }
        }

        /// <summary>
        /// Processes one job end to end on the calling thread and returns a completed task.
        /// Cancellation is checked only before the job is taken. After TakeJob succeeds, every path
        /// ends in Complete or CompleteInError, and the payload is deleted on both the success path
        /// and the exception path.
        /// </summary>
        public Task Run(Job job, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            if (!_jobManager.TakeJob(job.JobId))
            {
                _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                return Task.CompletedTask;
            }

            _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
            // Clears the log left by a previous run on this instance before any message for this
            // job is added.
            _sbRunningLog.Clear();
            var crmImportPayload = _jobManager.GetPayload<RoomEndpointImportPayload>(job);
            LogIt(job.JobId, "Starting import CSV file");
            // The job has already been taken here, so an empty payload must be closed with
            // CompleteInError rather than simply returned.
            if (crmImportPayload == null || crmImportPayload.Rows.Count == 0)
            {
                var message = "CSV import error - no rows to import";
                _logger.JalviviaWarning(message);
                _jobManager.CompleteInError(job.JobId, message);
                return Task.CompletedTask;
            }
            try
            {
                int currentRow = 0;
                List<VideoSystemViewModel> newVideoSystems = new List<VideoSystemViewModel>();
                List<RoomsViewModel> newRooms = new List<RoomsViewModel>();

                //get a database connection that can be passed to config library functions
                dbInternal = _dbConnectionFactory.GetDbConnection();
                dbInternal.Open();

                var configVmrList = ConfigDatabaseOperations.GetConfig(dbInternal, ConfigIds.VMRList);

                // An empty VMRList config leaves an empty pool list, so every row's pool id then
                // fails the lookup below.
                List<VmrPoolViewModel> configVmrPoolList = [];
                if (!string.IsNullOrEmpty(configVmrList.Value))
                {
                    configVmrPoolList = JsonConvert.DeserializeObject<List<VmrPoolViewModel>>(configVmrList.Value);
                }

                // Starting at -1 guarantees the first computed percentage is reported; after that,
                // an update is sent only when the whole-number percentage changes. Example with 3
                // rows: 100.0 / 3 * 1 truncates to 33, then 66, then 100.
                int previousProgress = -1;
                foreach (var endpoint in crmImportPayload.Rows)
                {
                    currentRow++;
                    int progress = (int)(100.0 / crmImportPayload.Rows.Count * currentRow);
                    if (progress != previousProgress)
                    {
                        _jobManager.UpdateProgress(job.JobId, $"Stage - adding Rooms and Endpoints: {progress}%");
                        previousProgress = progress;
                    }
                    if (string.IsNullOrEmpty(endpoint.ExchangeAlias))
                    {
                        LogIt($"Omitting row {currentRow} - ExchangeAlias is Null");
                        continue;
                    }
                    else
                    {
                        // The alias is lowered in the payload row itself, so the later lookups
                        // that match rows to rooms by address compare lower-case on both sides.
                        endpoint.ExchangeAlias = endpoint.ExchangeAlias.ToLower();
                    }
                    if (UriIsValid(endpoint.ExchangeAlias))
                    {
                        var vmrPool = new IdAndName();

                        // A row's pool id is kept only if it names a configured pool; otherwise
                        // the room gets the default IdAndName.
                        if (!string.IsNullOrEmpty(endpoint.vmrPoolId))
                        {
                            if (configVmrPoolList.Any(v => v.Id == endpoint.vmrPoolId))
                            {
                                vmrPool.Id = endpoint.vmrPoolId;
                                vmrPool.Name = configVmrPoolList.First(v => v.Id == endpoint.vmrPoolId).Name;
                            }
                        }

                        // One GUID per row ties the "r_" room to the "v_" video system.
                        string uniqueId = Guid.NewGuid().ToString();
                        //we have to create room first - so we can map endpoints to it
                        newRooms.Add(ImportRowToRoom(endpoint, uniqueId, vmrPool));

                        // The room has already been added even when this returns null, so a type
                        // "1" row missing credentials still imports a room, just without a new
                        // video system.
                        var newVideoSystem = ImportRowToVideoSystem(endpoint, uniqueId);
                        if (newVideoSystem != null)
                        {
                            newVideoSystems.Add(newVideoSystem);
                        }
                    }
                    else
                    {
                        LogIt($"ERROR on row {currentRow}. Malformed ExchangeAlias: {endpoint.ExchangeAlias}");
                    }
                }
                //If endpoint is "supported" - then we can set to enabled - no check required
                SetEnabledIfIpAddress(newVideoSystems);


                // Progress and the row counter are reset for the second stage.
                previousProgress = -1;
                currentRow = 0;
                if (crmImportPayload.TestConnectivity)
                {
                    if (newVideoSystems.Any(v => !string.IsNullOrEmpty(v.IPAddress)))//no valid IPs then no need to start testing
                    {
                        LogIt("CHECKING CONNECTIVITY");
                        // Only type "1" systems with an IP are probed, and each probe blocks until
                        // the reader answers or throws. The percentage divides by the count of all
                        // systems that have an IP.
                        foreach (var videoSystem in newVideoSystems.Where(v => !string.IsNullOrEmpty(v.IPAddress) && v.Type == "1"))
                        {
                            currentRow++;
                            int progress = (int)(100.0 / newVideoSystems.Count(v => !string.IsNullOrEmpty(v.IPAddress)) * currentRow);
                            if (progress != previousProgress)
                            {
                                _jobManager.UpdateProgress(job.JobId, $"Stage - checking video system connectivity: {progress}%");
                                previousProgress = progress;
                            }

                            TestEndpointConnectivityAndUpdateVideoSystem(videoSystem, crmImportPayload.VideoSystemCheckProxy);
                            // Connected has just been set by the probe, so Value is present here.
                            LogIt($"VideoSystem " + videoSystem.IPAddress + " - connectivity check " + (videoSystem.Connected.Value ? "success" : "failed"));
                        }
                    }
                }

                // videoSystemIdAndName starts as the stored video system list and is the list
                // written back: new systems are appended, and matched stored ones are edited in
                // place.
                var configVideoSystems = ConfigDatabaseOperations.GetConfig(dbInternal, ConfigIds.VideoSystemList);

                List<VideoSystemViewModel> videoSystemIdAndName = new List<VideoSystemViewModel>();
                if (!string.IsNullOrEmpty(configVideoSystems.Value))
                {
                    videoSystemIdAndName = JsonConvert.DeserializeObject<List<VideoSystemViewModel>>(configVideoSystems.Value);
                }

                // configRooms is loaded once here, edited in place, then written back as the whole
                // rooms list.
                var configRooms = GetConfigRooms();

                if (newVideoSystems.Count > 0)
                {
                    LogIt("VIDEO SYSTEMS");

                    foreach (VideoSystemViewModel newSystem in newVideoSystems)
                    {
                        // A match with UpdateExisting set is edited in place and the new system is
                        // dropped, so the stored UniqueId is kept. A match without UpdateExisting
                        // is neither updated nor added. Only unmatched systems are appended.
                        var existing = FindExistingEndpoint(newSystem, newRooms, configRooms, videoSystemIdAndName);
                        if (existing != null)
                        {
                            if (crmImportPayload.UpdateExisting)
                            {
                                LogIt("Endpoint " + GetEndpointLabel(newSystem) + $" already exists, updating.");
                                UpdateExistingVideoSystem(existing, newSystem);
                                continue;
                            }
                            else
                            {
                                LogIt(GetEndpointLabel(newSystem) + " exists, not updating.");
                            }
                        }
                        else
                        {
                            // The log label prefers IP, then URI, then serial number.
                            if (!string.IsNullOrEmpty(newSystem.IPAddress))
                            {
                                LogIt(newSystem.IPAddress + " imported.");
                            }
                            else if (!string.IsNullOrEmpty(newSystem.URI))
                            {
                                LogIt(newSystem.URI + " imported.");
                            }
                            else if (!string.IsNullOrEmpty(newSystem.SerialNumber))
                            {
                                LogIt(newSystem.SerialNumber + " imported.");
                            }
                            else
                            {
                                LogIt("Video system imported.");
                            }

                            videoSystemIdAndName.Add(newSystem);
                        }
                    }
                    // The video system list is written only when this run produced at least one
                    // system.
                    var endpointsApplicationObjectJson = JsonConvert.SerializeObject(videoSystemIdAndName);
                    ConfigDatabaseOperations.UpdateConfigById(dbInternal, ConfigIds.VideoSystemList, endpointsApplicationObjectJson);
                }

                // Rooms are processed even when no video system was created, and
                // SetRoomsEnabledIfExisting may block while polling for the room list job.
                if (newRooms.Count > 0)
                {
                    //Find all configured connections that are active - and March their name to the rooms to import /set enabled back to TRUE - call /join/callmanager add all into the SAME rooms payload
                    SetRoomsEnabledIfExisting(newRooms, job.JobId);

                    LogIt("ROOMS");
                    foreach (RoomsViewModel newRoom in newRooms)
                    {
                        // Each room is linked through the first row with its alias. If that row
                        // has an IP, only the IP URL rebuilt as in ImportRowToVideoSystem is
                        // tried; this also finds an updated stored system, whose IPAddress was
                        // overwritten. Without an IP, the paired "v_" id is tried first, then a
                        // system whose RoomID equals this room's id, which
                        // UpdateExistingVideoSystem sets.
                        if (crmImportPayload.Rows.Any(i => i.ExchangeAlias.ToLower() == newRoom.Address.ToLower()))
                        {
                            var row = crmImportPayload.Rows.First(i => i.ExchangeAlias.ToLower() == newRoom.Address.ToLower());
                            if (!string.IsNullOrEmpty(row.SystemIPAddress))
                            {
                                string endpointIpAddress = ((row.https) ? "https://" : "http://") + row.SystemIPAddress;
                                if (videoSystemIdAndName.Any(v => v.IPAddress == endpointIpAddress))
                                {
                                    newRoom.VideoSytemsIds = new List<string> { videoSystemIdAndName.First(v => v.IPAddress == endpointIpAddress).UniqueId };
                                }
                            }
                            else if (videoSystemIdAndName.Any(v => v.UniqueId == newRoom.UniqueId.Replace("r_", "v_")))
                            {
                                newRoom.VideoSytemsIds = new List<string> { videoSystemIdAndName.FirstOrDefault(v => v.UniqueId == newRoom.UniqueId.Replace("r_", "v_")).UniqueId };
                            }
                            else if (videoSystemIdAndName.Any(v => v.RoomID == newRoom.UniqueId))
                            {
                                newRoom.VideoSytemsIds = new List<string> { videoSystemIdAndName.FirstOrDefault(v => v.RoomID == newRoom.UniqueId).UniqueId };//if video UniqueId does not match - match with the RoomID when it matches the room UniqueId
                            }
                        }
                        // Stored rooms are matched by case-insensitive address. With
                        // UpdateExisting, only Name, VmrPoolId and VideoSytemsIds are copied onto
                        // the stored room, which keeps its own UniqueId and Enabled; the new room
                        // is then discarded.
                        if (configRooms.Any(r => r.Address.ToLower() == newRoom.Address.ToLower()))
                        {
                            if (crmImportPayload.UpdateExisting)
                            {
                                LogIt(newRoom.Address + " already exists, updating.");
                                var existing = configRooms.First(r => r.Address.ToLower() == newRoom.Address.ToLower());
                                existing.Name = newRoom.Name;
                                existing.VmrPoolId = newRoom.VmrPoolId;
                                existing.VideoSytemsIds = newRoom.VideoSytemsIds;
                                continue;
                            }
                            else
                            {
                                LogIt(newRoom.Address + " already exists, not updating this one.");
                            }
                        }
                        else
                        {
                            LogIt(newRoom.Address + " imported.");
                            configRooms.Add(newRoom);
                        }
                    }

                    // The whole rooms list, stored plus added, replaces the CallHandlingRoomsList
                    // config.
                    var roomsApplicationObjectJson = JsonConvert.SerializeObject(configRooms);
                    ConfigDatabaseOperations.UpdateConfigById(dbInternal, ConfigIds.CallHandlingRoomsList, roomsApplicationObjectJson);
                }
                // The running log becomes the completion text, and the payload is deleted only
                // after the job is marked complete.
                _jobManager.Complete(job.JobId, _sbRunningLog.ToString(), "Loading finished");
                _jobManager.DeletePayload(job.JobId);

                dbInternal.Close();
                dbInternal.Dispose();
            }
            catch (Exception ex)
            {
                // Any exception ends the job in error with the exception text and removes the
                // payload.
                _logger.JalviviaWarning($"Import Error {ex}");
                _jobManager.CompleteInError(job.JobId, $"Import Error {ex}");
                _jobManager.DeletePayload(job.JobId);
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Asks a calendar connection for its bookable rooms and sets Enabled on each room to
        /// import whose Address equals, case-sensitively, an address in the reply. Nothing happens
        /// when the connection config is empty, deserializes to null or has no qualifying
        /// connection.
        /// </summary>
        private void SetRoomsEnabledIfExisting(List<RoomsViewModel> roomsToImport, long jobId)
        {
            var connectionsConfig = ConfigDatabaseOperations.GetConfig(dbInternal, ConfigIds.CallManagerConnections);
            if (!string.IsNullOrEmpty(connectionsConfig.Value))
            {
                List<CalendarConnectionTypeViewModel>? connections = JsonConvert.DeserializeObject<List<CalendarConnectionTypeViewModel>>(connectionsConfig.Value);
                if (connections != null)
                {
                    // A connection qualifies when it is enabled, has one of the listed calendar
                    // types and carries the CreateRoomWithCallManagerJoinAvailableRooms
                    // integration; only the first qualifying one is queried.
                    List<CalendarConnectionTypeViewModel>? activeCallManagerConnections = connections
                        .Where(c => c.Enabled && ((c.ConnectionType == ConnectionType.EWS
                        || c.ConnectionType == ConnectionType.GOOGLE
                        || c.ConnectionType == ConnectionType.GOOGLE_USER_ACCOUNT
                        || c.ConnectionType == ConnectionType.GRAPH
                        || c.ConnectionType == ConnectionType.US_GOV_L4_GRAPH
                        || c.ConnectionType == ConnectionType.US_GOV_L5_DOD_GRAPH)
                         && c.ApiIntegration.Contains(APIIntegration.CreateRoomWithCallManagerJoinAvailableRooms))).ToList();

                    if (activeCallManagerConnections.Count > 0)
                    {
                        LogIt(jobId, "Stage - checking to see if rooms are active");
                        const int jobPreparationTimeoutSeconds = 3600;
                        JoinAvailableRoomsResponse roomsResponse = new JoinAvailableRoomsResponse();
                        // The request is repeated every second while the returned status is
                        // waiting, taken or in progress. Any other status ends the loop, and only
                        // done is used.
                        do
                        {
                            ConnectionTypeConfig config = new ConnectionTypeConfig
                            {
                                Connection = activeCallManagerConnections.First()
                            };
                            roomsResponse = _jobManager.GetJob<JoinAvailableRoomsResponse, ConnectionTypeConfig>(JobTypeNames.GetJobType(JobType.JoinAvailableRoomsList), config, jobPreparationTimeoutSeconds, timeoutPeriodSeconds: 7);
                            Thread.Sleep(1000);
                        } while (roomsResponse.Status == JobResponse.JobStatus.waiting
                        || roomsResponse.Status == JobResponse.JobStatus.taken
                        || roomsResponse.Status == JobResponse.JobStatus.inprogress);

                        if (roomsResponse.Status == JobResponse.JobStatus.done)
                        {
                            foreach (var roomsList in roomsResponse.RoomLists)
                            {
                                foreach (var room in roomsList.Rooms)
                                {
                                    if (roomsToImport.Any(r => r.Address == room.Address))
                                    {
                                        roomsToImport.First(r => r.Address == room.Address).Enabled = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored rooms list, or an empty list when the config value is empty; requires
        /// dbInternal to be open.
        /// </summary>
        private List<RoomsViewModel> GetConfigRooms()
        {
            var roomsConfig = ConfigDatabaseOperations.GetConfig(dbInternal, ConfigIds.CallHandlingRoomsList);
            List<RoomsViewModel> configRooms = new List<RoomsViewModel>();
            if (!string.IsNullOrEmpty(roomsConfig.Value))
            {
                configRooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomsConfig.Value);
            }

            return configRooms;
        }

        /// <summary>
        /// Label for log lines, preferring IP, then serial number, then URI, then the unique id;
        /// null gives an empty string.
        /// </summary>
        internal string GetEndpointLabel(VideoSystemViewModel videosystem)
        {
            if (videosystem == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(videosystem.IPAddress))
            {
                return "IP: " + videosystem.IPAddress;
            }
            if (!string.IsNullOrEmpty(videosystem.SerialNumber))
            {
                return "Serial Number: " + videosystem.SerialNumber;
            }
            if (!string.IsNullOrEmpty(videosystem.URI))
            {
                return "URI: " + videosystem.URI;
            }
            return "UniqueId: " + videosystem.UniqueId;
        }

        /// <summary>
        /// Turns a "v_" id into its paired "r_" room id. GUID text has only hex digits and hyphens,
        /// so the prefix is the only "v_" replaced.
        /// </summary>
        internal string ConvertEndpointIdToRoomId(string roomId)
        {
            return roomId.Replace("v_", "r_");
        }

        /// <summary>
        /// Looks for a stored video system that the new one duplicates. With an IP or serial
        /// number, the answer comes only from a case-insensitive match on either field, and may be
        /// null. Without both, only type "2" systems go on to the alias path. There, the paired new
        /// room gives the alias, the stored room with that address gives its video system ids, and
        /// the first of those stored systems with neither IP nor serial is returned.
        /// </summary>
        internal VideoSystemViewModel FindExistingEndpoint(VideoSystemViewModel newVideosystem, List<RoomsViewModel> newRooms, List<RoomsViewModel> configRooms, List<VideoSystemViewModel> configVideoSystems)
        {
            if (!string.IsNullOrEmpty(newVideosystem.IPAddress) || !string.IsNullOrEmpty(newVideosystem.SerialNumber))
            {
                var existingBasedOnIpOrSerialNumber = configVideoSystems.FirstOrDefault(r =>
                    (!string.IsNullOrEmpty(newVideosystem.IPAddress) && r.IPAddress?.ToLower() == newVideosystem.IPAddress.ToLower())
                    || (!string.IsNullOrEmpty(newVideosystem.SerialNumber) && r.SerialNumber?.ToLower() == newVideosystem.SerialNumber.ToLower()));

                return existingBasedOnIpOrSerialNumber;
            }
            if (newVideosystem.Type != "2")
            {
                return null;
            }

            //get alias and find existing endpoint - check if exists
            var newRoomBasedOnNewVideosystemId = newRooms.FirstOrDefault(r => r.UniqueId == ConvertEndpointIdToRoomId(newVideosystem.UniqueId));
            if (newRoomBasedOnNewVideosystemId == null)
            {
                return null;
            }
            var alias = newRoomBasedOnNewVideosystemId.Address;
            var configRoomWithTheAlias = configRooms.FirstOrDefault(r => r.Address.ToLower() == alias.ToLower());
            if (configRoomWithTheAlias == null || configRoomWithTheAlias.VideoSytemsIds.Count == 0)
            {
                return null;
            }
            //search all existing videosystems that are associated with endpoint and return the first that does NOT have IP or serial Number
            foreach (string videosystemId in configRoomWithTheAlias.VideoSytemsIds)
            {
                var existingVideoSystemWithNoIpOrSerial = configVideoSystems.FirstOrDefault(v => v.UniqueId == videosystemId && string.IsNullOrEmpty(v.IPAddress) && string.IsNullOrEmpty(v.SerialNumber));
                if (existingVideoSystemWithNoIpOrSerial != null)
                {
                    return existingVideoSystemWithNoIpOrSerial;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Classifies by case-insensitive prefix of the reported version: for example "ce9" gives
        /// NEC, "TC7" gives Cisco and "ix5" gives Avaya; empty or anything else gives SDK.
        /// </summary>
        internal EndpointTypes GetSoftwareType(string softwareVersion)
        {
            if (string.IsNullOrEmpty(softwareVersion))
            {
                return EndpointTypes.SDK; //if no software version 
            }
            if (softwareVersion.ToLower().StartsWith("ce")) {
                return EndpointTypes.NEC;
            }
            if (softwareVersion.ToLower().StartsWith("tc"))
            {
                return EndpointTypes.Cisco;
            }
            if (softwareVersion.ToLower().StartsWith("ix"))
            {
                return EndpointTypes.Avaya;
            }
            return EndpointTypes.SDK; //if all else fails make it a mobile endpoint
        }
        /// <summary>
        /// Copies the new system's settings onto the stored one, which keeps its own UniqueId and
        /// Enabled. RoomID ends as the room id paired with the new system, which later lets Run
        /// link the new room to this stored system.
        /// </summary>
        internal void UpdateExistingVideoSystem(VideoSystemViewModel original, VideoSystemViewModel newSystem)
        {
            original.Username = newSystem.Username;
            original.Password = newSystem.Password;
            original.IPAddress = newSystem.IPAddress;
            original.Type = newSystem.Type;
            original.EndpointType = newSystem.EndpointType;
            original.Protocol = newSystem.Protocol;
            original.SoftwareVersion = newSystem.SoftwareVersion;
            original.SerialNumber = newSystem.SerialNumber;
            original.DialOption = newSystem.DialOption;
            original.URI = newSystem.URI;
            original.RoomID = newSystem.RoomID;
            original.Connected = newSystem.Connected;
            original.PreferredDialOutLocation = newSystem.PreferredDialOutLocation;
            //update existing room
            original.RoomID = ConvertEndpointIdToRoomId(newSystem.UniqueId);

            //if new information exists use it - otherwise leave as it was - might be a csv with a virtual meeting room alias
            if (!string.IsNullOrEmpty(newSystem.SoftwareVersion))
            {
                original.SoftwareVersion = newSystem.SoftwareVersion;
            }
            if (!string.IsNullOrEmpty(newSystem.SerialNumber))
            {
                original.SerialNumber = newSystem.SerialNumber;
            }
            // Capabilities are copied only when the new system carries a value, so a system
            // without them keeps the stored flags.
            if (newSystem.Capability.DHCP.HasValue)
            {
                original.Capability.DHCP = newSystem.Capability.DHCP;
            }
            if (newSystem.Capability.PeopleCount.HasValue)
            {
                original.Capability.PeopleCount = newSystem.Capability.PeopleCount;
            }
        }

        /// <summary>
        /// Probes one endpoint through _ciscoEndpointReader, via the given proxy when one is
        /// supplied. The call blocks on the task result. Any exception is caught and logged, and
        /// the method returns Success false with no SystemInformation, so no probe failure reaches
        /// Run.
        /// </summary>
        internal CiscoEndpointInformationResponse CheckVideoSystemConnectivity(VideoSystemViewModel videoSystem, ProxyServerDetails? proxyDetails)
        {
            WebProxy? proxy = proxyDetails?.ToWebProxy();

            CiscoEndpointInformationResponse result = new()
            {
                Success = false
            };

            try
            {
                result.SystemInformation = _ciscoEndpointReader.GetSystemInformation(
                    videoSystem.IPAddress,
                    videoSystem.Username,
                    EncryptionHelper.tryDecrypt(videoSystem.Password),
                    proxy).Result;

                result.Success = true;
                return result;
            }
            catch
            {
                _logger.JalviviaError("Could not connection test endpoint " + videoSystem.IPAddress);
            }

            return result;
        }

        /// <summary>
        /// Every message goes both to the logger and to the running log that becomes the job's
        /// completion text.
        /// </summary>
        private void LogIt(string message)
        {
            _sbRunningLog.AppendLine(message);
            _logger.JalviviaInformation(message);
        }

        /// <summary>
        /// Also pushes the message as the job's progress text.
        /// </summary>
        private void LogIt(long jobId, string message)
        {
            LogIt(message);
            _jobManager.UpdateProgress(jobId, message);
        }

        /// <summary>
        /// Result of a probe: Success is true only when the reader returned without throwing.
        /// </summary>
        public class CiscoEndpointInformationResponse
        {
            public bool Success { get; set; }
            public CiscoSystemInformation SystemInformation { get; set; }
            public List<string> ConfigurationWarnings { get; set; }
        }
    }
}
