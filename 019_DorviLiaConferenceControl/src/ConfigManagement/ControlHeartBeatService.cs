/*
 * Hosted service that reports this service's presence to a database table on a timer. The
 * constructor builds a fixed HeartBeatConfig from constants, the program version and the config
 * version. After StartAsync, a timer calls Beat after 15 seconds and then every 30 seconds. Each
 * beat upserts the service row, stamping lastseen with the database clock. It then writes the
 * current license as JSONB. The volatile running flag makes a tick return at once while an earlier
 * beat is still running, and errors are logged and do not stop the timer.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DorviLia.ConferenceControl.Licensing;
using DorviLia.ConferenceControl.Models;

namespace DorviLia.ConferenceControl.ConfigManagement
{
    public class ControlHeartBeatService: IHostedService
    {
        private readonly ILogger<ControlHeartBeatService> _logger;
        /// <summary>
        /// Built once in the constructor, so its ConfigVersion reflects the Config as it was when
        /// this service was created.
        /// </summary>
        private readonly Models.HeartBeatConfig HeartBeatConfig;
        private Timer timer;
        private Models.Config.Config Config;
        private LicenseChecker LicenseChecker;
        private readonly IDbConnectionFactory dbConnectionFactory;

        /// <summary>
        /// Marks a beat in progress. It is volatile because timer callbacks run on thread-pool
        /// threads.
        /// </summary>
        volatile bool running;

        public ControlHeartBeatService(Models.Config.Config config, LicenseChecker licenseChecker,IDbConnectionFactory dbConnectionFactory, ILogger<ControlHeartBeatService> logger)
        {
            Config = config;
            HeartBeatConfig = GetHeartBeatConfig();
            LicenseChecker = licenseChecker;
            this.dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.JalviviaInformation("Starting Control heart beat service ...");
            // The lambda is async void from the timer's point of view; the timer does not wait for
            // Beat, so ticks can overlap, and the running flag handles that.
            timer = new Timer(async state => await Beat(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.JalviviaInformation("Stopping Control heart beat service ...");
            timer.Dispose();
            return Task.CompletedTask;
        }

        private async Task Beat()
        {
            // An overlapping tick is dropped rather than queued.
            if (running)
            {
                return;
            }
            
            running = true;
            
            
            // The license is serialized before the try block, so it is read once per beat, outside
            // the database error handling.
            var licenseInfo = JsonConvert.SerializeObject(LicenseChecker.GetLicense());
            
            try
            {
                // Inserts the row, or on a serviceid conflict updates only version, lastseen,
                // machineid, configversion and operatingsystem; name, type, role and server keep
                // their first inserted values.
                var sqlScriptInsertAndUpdateService = @"
                    INSERT INTO telvaro.services (serviceid, name, type, role, server, version, lastseen, machineid, configversion, operatingsystem)
                    VALUES (@serviceid, @name, @type, @role, @server, @version, now(), @machineid, @configversion, @operatingsystem)
                    ON CONFLICT (serviceid) DO UPDATE 
                    SET version = excluded.version, lastseen = excluded.lastseen, machineid = excluded.machineid, 
                    configversion = excluded.configversion, operatingsystem = excluded.operatingsystem;";
                
                // The JSON text is cast to jsonb by the database; this runs as a second statement
                // on the same connection.
                var scriptUpdateLicenseInfo = @"
                    UPDATE telvaro.services
                    SET licenseinfo = @licenseinfo::jsonb 
                    WHERE serviceid = @serviceid;";
                
                
                
                using (var connection = dbConnectionFactory.GetDbConnection())
                {
                    // Any operating system other than Windows is reported as "Linux".
                    await connection.ExecuteAsync(sqlScriptInsertAndUpdateService, new
                    {
                        serviceid = HeartBeatConfig.ServiceId, name = HeartBeatConfig.Name, type = HeartBeatConfig.Type, role = HeartBeatConfig.Role,
                        server = Environment.MachineName, version = HeartBeatConfig.Version, machineid = HeartBeatConfig.MachineId, configversion = HeartBeatConfig.ConfigVersion,
                        operatingsystem = (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) ? "Windows" : "Linux"
                    });
                    
                    if(licenseInfo != null)
                    {
                        await connection.ExecuteAsync(scriptUpdateLicenseInfo, new
                        {
                            licenseinfo = licenseInfo, serviceid = HeartBeatConfig.ServiceId
                        });
                        
                    }
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Could not do the heart beat {e}");
            }
            finally
            {
                // Cleared in finally, so a failed database call does not block later beats.
                running = false;
            }
        }

        /// <summary>
        /// Reads Config.ConfigVersion, so Config must be assigned before this is called, as the
        /// constructor does.
        /// </summary>
        private HeartBeatConfig GetHeartBeatConfig()
        {
            var heartBeatConfig = new HeartBeatConfig();
            heartBeatConfig.ServiceId = "28d81ecf-867e-445f-95cc-3a1478303dcb";
            heartBeatConfig.Name = "Synergy CONTROL";
            heartBeatConfig.Type = "control";
            heartBeatConfig.Role = "master";
            heartBeatConfig.Version = ProgramVersion.Version.GetVersion();
            heartBeatConfig.ConfigVersion = Config.ConfigVersion.ToString();
            return heartBeatConfig;
        }

    }
}
