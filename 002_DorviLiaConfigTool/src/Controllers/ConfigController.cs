/*
 * Exposes the config tool's HTTP API for reading and saving configuration, and acts as the layer
 * between the database handlers and the front end. Reads go from GetPage or GetValueById through
 * PrepareConfig and DecryptPasswords, which fill in derived values and mask secrets before JSON
 * leaves the server. Writes go from UpdateConfigValues through validation, one type-specific
 * pre-step, text cleanup and EncryptPasswords, and then to the database in a single UpdateConfigs
 * batch. Some reads also write: the connect-preference, key-value and offline-license migrations
 * update stored configs while a page is being built. Page views and successful updates are
 * recorded through the audit logger.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Security;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Config.Library.Utils;
using ConnectionsHelper = DorviLia.Config.Library.Utils.ConnectionsHelper;
using DorviLia.ConfigTool.Code;
using DorviLia.ConfigTool.Database;
using DorviLia.ConfigTool.Models;
using DorviLia.DalroTra.Client;
using DorviLia.DalroTra.Models;

namespace DorviLia.ConfigTool.Controllers;

using Config = DorviLia.Config.Library.Models.DatabaseModels.Config;

/// <summary>
///     Handles all the data transfer between the database and the front end.
///     URL template: "/api/[controller]"
/// </summary>
[Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
[Route("api/[controller]")]
[ApiController]
public class ConfigController : ControllerBase
{
    /// <summary>
    /// Prefix for the code location in audit entries, such as "….ConfigController.GetPage". It
    /// falls back to the plain class name if FullName is null.
    /// </summary>
    private static readonly string _fullClassName = typeof(ConfigController).FullName ?? "ConfigController";
    /// <summary>
    /// Handler for the core database. It is passed to the Cisco sensor and video system helpers,
    /// and GetTelvaRoServices reads from it directly.
    /// </summary>
    private readonly ICoreDbHandler _coreDbHandler;
    /// <summary>
    /// Main handler for config, page and section storage. Almost every endpoint reads or writes
    /// through it.
    /// </summary>
    private readonly IDbHandler _dbHandler;
    /// <summary>
    /// Used only by GetEndpointStatusValues.
    /// </summary>
    private readonly JoinDbHandler _joinDbHandler;
    private readonly ILogger<ConfigController> _logger;
    /// <summary>
    /// Fills license fields from a parsed offline license in DecryptOfflineLicense.
    /// ParseOfflineLicense creates its own LicenseReader instead of using this field.
    /// </summary>
    private readonly ILicenseReader _licenseReader;
    /// <summary>
    /// EncryptPasswords runs every config being saved through this helper before it handles video
    /// system passwords.
    /// </summary>
    private readonly PasswordAndSecretsHelper _passwordHelper;
    /// <summary>
    /// Checked first in UpdateConfigs. A ValidationException from it stops the whole update.
    /// </summary>
    private readonly ConfigValidator _configValidator;
    private readonly IAuditLogger _auditLogger;

    /// <summary>
    ///     Default Constructor
    /// </summary>
    /// <param name="dbHandler"></param>
    /// <param name="coreDbHandler"></param>
    /// <param name="licenseReader"></param>
    public ConfigController(IDbHandler dbHandler, ICoreDbHandler coreDbHandler,
        ILicenseReader licenseReader, JoinDbHandler joinDbHandler, PasswordAndSecretsHelper passwordHelper,
        ConfigValidator configValidator, IAuditLogger auditLogger, ILogger<ConfigController> logger)
    {
        // All dependencies come from the DI container. They are kept for the lifetime of the
        // controller instance, which is per request.
        _dbHandler = dbHandler;
        _coreDbHandler = coreDbHandler;
        _joinDbHandler = joinDbHandler;
        _licenseReader = licenseReader;
        _passwordHelper = passwordHelper;
        _configValidator = configValidator;
        _auditLogger = auditLogger;
        _logger = logger;
    }

    [HttpGet("value/{id}")]
    public async Task<string> GetValueById(int id)
    {
        // Returns an empty string, not a 404, when the config is missing or has no value. Callers
        // therefore cannot tell "absent" apart from "empty".
        Config? config = await _dbHandler.GetConfig(id);

        if (config == null || !config.HasValue)
        {
            return "";
        }
        
        // Masks secrets before returning, so password-type values come back as asterisks rather
        // than as stored or decrypted text.
        DecryptPasswords(config);
        return config.Value;
    }

    public async Task<bool> IsConfigSet(int configId)
    {
        // A config counts as set only if it exists and its raw Value is not null, empty or
        // whitespace. The HasValue flag is not consulted here.
        Config? config = await _dbHandler.GetConfig(configId);
        if (config == null)
        {
            return false;
        }
        return !string.IsNullOrWhiteSpace(config.Value);
    }

    [HttpGet("section")]
    public async Task<List<ConfigSection>> GetAllSections()
    {
        // Returns whatever the handler gives, with no PrepareConfig pass. Values in these sections
        // are therefore not masked or derived here.
        List<ConfigSection> configSection = await _dbHandler.GetAllSections();
        return configSection;
    }

    [HttpGet("section/test/{id}")]
    public async Task<List<Config>> GetSection(int id)
    {
        // Like GetAllSections, this returns raw Config rows for the section without PrepareConfig
        // or DecryptPasswords.
        List<Config> configSection = await _dbHandler.GetSection(id);
        return configSection;
    }

    [HttpGet("section/{pageId}")]
    public async Task<List<ConfigSection>> GetSectionsByPage(int pageId)
    {
        List<ConfigSection> configSections = await _dbHandler.GetSectionsByPage(pageId);
        return configSections;
    }

    [HttpGet("pages/{applicationId}")]
    public async Task<List<Page>> GetPages(int applicationId)
    {
        // The true argument is passed straight to the handler. Its effect on the page list is
        // decided there.
        List<Page> pages = await _dbHandler.GetAllPages(applicationId, true);
        return pages;
    }

    [HttpGet("page/{pageId}")]
    public async Task<Page?> GetPage(int pageId)
    {
        // Before page 7 is loaded, any stored video systems that still use the three-slot
        // ConnectivityOrder are converted and saved. The page read below then sees the migrated
        // value.
        if (pageId == 7)
        {
            await MigrateOldConnectPreferences();
        }

        // Null means the page id is unknown. The endpoint then returns null, with no audit entry.
        Page? page = await _dbHandler.GetPage(pageId);

        if (page == null)
        {
            return null;
        }

        //remove the default recording controller if the enabled recording connection is not skype
        if (pageId == 51)
        {
            // The recording controller field is kept only when the first enabled connection that
            // has the Recording API integration is one of the three Skype connection types. If
            // there is no such connection, isSkype is false and the field is removed from every
            // section of the page.
            Config? config = await _dbHandler.GetConfig(ConfigIds.Connections);
            List<Connection> connections = ConnectionsHelper.GetConnections(config.Value);

            Connection? recordingConnection = connections.FirstOrDefault(
                x => x.Enabled && x.ApiIntegration.Contains(APIIntegration.Recording));

            bool isSkype = recordingConnection?.ConnectionType is ConnectionType.SkypeForBusiness
                or ConnectionType.SkypeCloudConnector or ConnectionType.SkypeForBusinessOnline;

            if (!isSkype)
            {
                foreach (ConfigSection section in page.ConfigSections)
                {
                    // RemoveAll changes the page's section lists in memory only. The stored config
                    // is untouched.
                    section.Configs.RemoveAll(x => x.ConfigId == (int)ConfigIds.DefaultRecordingController);
                }
            }
        }

        foreach (ConfigSection configSection in page.ConfigSections)
        {
            // Each section's configs are replaced by their prepared copies. PrepareConfig changes
            // the same objects in place and returns the same list.
            configSection.Configs = await PrepareConfig(configSection.Configs);

            // Section 91 is where the three old key-value configs are shown. Their values are
            // filled from the combined KeyValues config after preparation, so these fields reflect
            // the stored key values.
            if (configSection.ConfigSectionId == 91)
            {
                await MigrateOldKeyValues(configSection.Configs);
            }
        }

        string codeLocation = _fullClassName + ".GetPage";
        // A successful view is audited only after all sections are prepared, so a failure during
        // preparation leaves no success entry.
        _auditLogger.AuditSuccess(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, "Config Tool - Page view"));

        return page;
    }

    /// <summary>
    /// Migrates the old connect preferences.
    /// </summary>
    private async Task MigrateOldConnectPreferences()
    {
        // Converts each video system's fixed First/Second/Third ConnectivityOrder into the
        // ConnectivityPreferences list and writes the result back only if at least one system was
        // converted.
        Config? config = await _dbHandler.GetConfig(ConfigIds.VideoSystems);
        if (config != null && config.HasValue)
        {
            string latestVaue = config.Value;
            // Null JSON or a null list ends the migration without writing anything.
            List<VideoSystemVM>? videoSystems = JsonConvert.DeserializeObject<List<VideoSystemVM>>(latestVaue);
            if (videoSystems == null)
            {
                return;
            }

            bool needsUpdating = false;

            // Only systems that still carry a ConnectivityOrder are visited. Setting it to null
            // below keeps a system from being converted twice on later page views.
            foreach (
                VideoSystemVM? videoSystem in videoSystems.Where(
                    v => v.ConnectivityOrder != null))
            {
                if (videoSystem.ConnectivityOrder != null)
                {
                    // SkypeCloud in any slot expands to three preferences, and Off adds nothing.
                    // For example, First=SkypeCloud, Second=Off, Third=VideoGateway gives
                    // [SkypeCloud, NonGatewayJoin, VideoGateway, VideoGateway]. Entries are
                    // appended to any preferences already present.
                    if (videoSystem.ConnectivityOrder.First == ConnectivityType.SkypeCloud)
                    {
                        videoSystem.ConnectivityPreferences.Add(ConnectivityType.SkypeCloud);
                        videoSystem.ConnectivityPreferences.Add(ConnectivityType.NonGatewayJoin);
                        videoSystem.ConnectivityPreferences.Add(ConnectivityType.VideoGateway);
                    }
                    else if (videoSystem.ConnectivityOrder.First != ConnectivityType.Off)
                    {
                        videoSystem.ConnectivityPreferences.Add(videoSystem.ConnectivityOrder.First);
                    }

                    if (videoSystem.ConnectivityOrder.Second == ConnectivityType.SkypeCloud)
                    {
                        videoSystem.ConnectivityPreferences.Add(ConnectivityType.SkypeCloud);
                        videoSystem.ConnectivityPreferences.Add(ConnectivityType.NonGatewayJoin);
                        videoSystem.ConnectivityPreferences.Add(ConnectivityType.VideoGateway);
                    }
                    else if (videoSystem.ConnectivityOrder.Second != ConnectivityType.Off)
                    {
                        videoSystem.ConnectivityPreferences.Add(videoSystem.ConnectivityOrder.Second);
                    }

                    if (videoSystem.ConnectivityOrder.Third == ConnectivityType.SkypeCloud)
                    {
                        videoSystem.ConnectivityPreferences.Add(ConnectivityType.SkypeCloud);
                        videoSystem.ConnectivityPreferences.Add(ConnectivityType.NonGatewayJoin);
                        videoSystem.ConnectivityPreferences.Add(ConnectivityType.VideoGateway);
                    }
                    else if (videoSystem.ConnectivityOrder.Third != ConnectivityType.Off)
                    {
                        videoSystem.ConnectivityPreferences.Add(videoSystem.ConnectivityOrder.Third);
                    }

                    videoSystem.ConnectivityOrder = null;
                    needsUpdating = true;
                }
            }

            if (needsUpdating)
            {
                // The whole list is written back, including systems that needed no change, as one
                // serialised value.
                await _dbHandler.UpdateConfigById((int)ConfigIds.VideoSystems, JsonConvert.SerializeObject(videoSystems));
            }
        }
    }

    [HttpGet("pages")]
    public async Task<List<Page>> GetPages()
    {
        List<Page> allPages = await _dbHandler.GetAllPages();
        return allPages;
    }

    /// <summary>
    ///     Fetches section and config information matching the search string
    /// </summary>
    /// <param name="searchString"></param>
    /// <returns></returns>
    [HttpGet("search/{searchString}")]
    public async Task<ActionResult<List<ConfigSection>>> SearchForSections(string searchString)
    {
        // Rejects empty search strings and anything over 256 characters with a 400 before the
        // database is queried.
        if (string.IsNullOrEmpty(searchString) || searchString?.Length > 256)
        {
            return BadRequest("Invalid parameter");
        }

        List<ConfigSection> results = await _dbHandler.SearchForSections(searchString);
        return Ok(results);
    }

    /// <summary>
    /// Fills in derived values for each config by its lower-cased Type or its ConfigId, then masks
    /// secrets on every config. The list is changed in place and the same list is returned.
    /// </summary>
    private async Task<List<Config>> PrepareConfig(List<Config> configs)
    {
        foreach (Config? config in configs)
        {
            int videoSystemConfigId = (int)ConfigIds.VideoSystems;
            // Despite its name, this holds the lower-cased Type and not the value. It drives both
            // the switch and the "authtype" branch below.
            string configValue = config.Type.ToLower();

            switch (configValue)
            {
                case "ciscosensors":
                    {
                        var helper = new CiscoSensorHelper(_dbHandler, _coreDbHandler);
                        // The stored value of a ciscosensors config is ignored. It is replaced by
                        // the sensors serialised by the helper from current database state.
                        config.Value = await helper.GetCiscoSensorsSerialised();
                    }

                    break;
                default:
                    // Update the config.Value to reflect the true state of the VideoSystem's IP in the DHCPLeases table
                    if (config.ConfigId == videoSystemConfigId)
                    {
                        var helper = new VideoSystemHelper(_dbHandler, _coreDbHandler);
                        // Video systems get two steps in order: current IPs from the helper, then
                        // RoomID on each system via GetRoomIds. The second step works on the
                        // output of the first.
                        config.Value = helper.GetLatestVideoSystemIPs(config.Value);
                        config.Value = await GetRoomIds(config.Value);
                    } else if (config.ConfigId == (int)ConfigIds.KeyValues)
                    {
                        //  Pull offline license out of encrypted key field and move to the license field
                        await DecryptOfflineLicense(config.Value);

                    }
                    else if (configValue == "authtype") 
                    {
                        // A null value starts from a new AuthTypeInformation. Invalid JSON that
                        // deserialises to null skips the defaults below and is written back as
                        // "null".
                        AuthTypeInformation? authTypeInformation = config.Value == null ? new() : JsonConvert.DeserializeObject<AuthTypeInformation>(config.Value);
                        // If a migration has been done there will be no username or password, and no way to get it back to populate the field
                        // so just set a default for now until they change it.
                        if (authTypeInformation != null && authTypeInformation.basicAuthenticationInfo == null)
                        {
                            // The basic auth block is created first so that the Username and
                            // Password checks below can read it.
                            authTypeInformation.basicAuthenticationInfo = new BasicAuthenticationInfo();
                        }
                        if (authTypeInformation != null && string.IsNullOrEmpty(authTypeInformation.basicAuthenticationInfo.Username))
                        {
                            authTypeInformation.SetDefaultUsername();
                        }
                        if (authTypeInformation != null && string.IsNullOrEmpty(authTypeInformation.basicAuthenticationInfo.Password))
                        {
                            authTypeInformation.SetDefaultPassword();
                        }
                        // The value is re-serialised even when nothing changed. The result always
                        // reflects the current shape of AuthTypeInformation.
                        config.Value = JsonConvert.SerializeObject(authTypeInformation);
                    } else if (config.ConfigId == (int)AdvancedConfigIds.AdvancedLinkaFormCustomUrl)
                    {
                        if (string.IsNullOrEmpty(config.Value) )
                        {
                            // The fallback reads the sibling LinkaFormCustomUrl from the same
                            // list, so it works only when both configs are prepared together, for
                            // example in one section.
                            var defaultUrl = configs.Find(c => c.ConfigId == (int)ConfigIds.LinkaFormCustomUrl);//Retrieve the value from parent config and use it to populate the advanced config
                            if(defaultUrl != null)
                            {
                                config.Value = defaultUrl.Value;
                            } 
                        
                        }
                    }
                    break;
            }

          
            // Runs for every config, whatever branch ran above, so derived values are also masked
            // before they are returned.
            DecryptPasswords(config);
        }

        return configs;
    }

    /// <summary>
    /// If the KeyValues JSON has an entry whose Id is the suite offline-license key, its Name is
    /// parsed as a license. The result is stored both as the License config and as a new
    /// CloudGateway connection. This runs during a page read.
    /// </summary>
    private async Task DecryptOfflineLicense(string? configValue)
    {
        if (string.IsNullOrEmpty(configValue)) return;
        List<IdAndName>? keyValues = JsonConvert.DeserializeObject<List<IdAndName>>(configValue);
        if (keyValues is not null && keyValues.Any(kv => kv.Id == AdvancedConfigNameHelper.Suite.SuiteOfflineLicense))
        {
            IdAndName? offlineLicense = keyValues.Find(kv => kv.Id == AdvancedConfigNameHelper.Suite.SuiteOfflineLicense);
            if (offlineLicense != null)
            {
                var licenseDbConfig = await _dbHandler.GetConfig(ConfigIds.License);
                var licenseConfig = new DorviLia.DalroTra.Models.SynergyLicense();
                string? apiKey = "";
                // Keeps the existing ApiKey. The parsed license replaces the other fields, but the
                // key is copied back below.
                if (licenseDbConfig.HasValue)
                {
                    licenseConfig = JsonConvert.DeserializeObject<DorviLia.DalroTra.Models.SynergyLicense>(licenseDbConfig.Value);
                    if (licenseConfig != null)
                    {
                        apiKey = licenseConfig.ApiKey;
                    }
                }

                var client = new GatsbyLicenseParser(_logger);
                // A null parse result means nothing is written. The license and connection configs
                // stay as they were.
                var licenseDTO = client.ParseLicense(offlineLicense.Name,null);
                if (licenseDTO != null && licenseConfig!=null)
                {
                    licenseConfig.ApiKey = apiKey;
                    licenseConfig.Expires = licenseDTO.ContractExpireAt;
                    licenseConfig.License = licenseDTO.Key;
                    licenseConfig.Valid = true;
                    // The license reader fills further license fields from the parsed DTO. The
                    // GatewayType it sets is used for both the type and the name of the new
                    // connection.
                    _licenseReader.ConvertToLicenseObject(licenseDTO, ref licenseConfig);
                
                    // Each successful pass builds a connection with a fresh Guid, marked not
                    // connected and enabled, with only the Join integration.
                    GatewayCloudConnection cloudGatewayConnection = new GatewayCloudConnection()
                    {
                        Id = Guid.NewGuid().ToString(),
                        ConnectionType = ConnectionType.CloudGateway,
                        GatewayType = licenseConfig.GatewayType,
                        Connected = false,
                        Name = licenseConfig.GatewayType,
                        ApiIntegration = new List<APIIntegration>() { APIIntegration.Join },
                        Enabled = true
                    };

                    string jsonSerializedLicense = JsonConvert.SerializeObject(licenseConfig);

                    var connections = ConnectionsHelper.AddConnection(await _dbHandler.GetConfigValue((int)ConfigIds.Connections), cloudGatewayConnection);

                    // Connections are saved before the license. If the second update fails, the
                    // new connection is already stored.
                    await _dbHandler.UpdateConfigById((int)ConfigIds.Connections, JsonConvert.SerializeObject(connections));
                    await _dbHandler.UpdateConfigById((int)ConfigIds.License, jsonSerializedLicense);
                }
            }
        }
    }

    /// <summary>
    /// Gets the room ids using the video systems ids from the config and returns them as the value
    /// </summary>
    /// <param name="configValue"></param>
    /// <returns>Configvalue with room_id appended to the videosystems</returns>
    private async Task<string> GetRoomIds(string configValue)
    {
        // An empty value, or a JSON empty string (the two characters ""), gives an empty result
        // without touching the rooms config.
        if (string.IsNullOrEmpty(configValue) || configValue == "\"\"") { return string.Empty; }

        List<VideoSystemVM>? videosystems = JsonConvert.DeserializeObject<List<VideoSystemVM>>(configValue);

        Config roomsConfig = await _dbHandler.GetConfig((int)ConfigIds.Rooms);
        List<RoomsViewModel> rooms = new List<RoomsViewModel>();
        if (roomsConfig.HasValue)
        {
            // Rooms are read from the Rooms config. When it has no value, the empty list leaves
            // every RoomID unchanged.
            rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomsConfig.Value);
        }

        if (rooms != null && videosystems != null)
        {
            foreach (var room in rooms)
            {
                // A video system gets the UniqueId of any room whose VideoSytemsIds contains its
                // UniqueId. For example, a room "r1" listing ["v1"] sets RoomID "r1" on system
                // "v1". If several rooms list one system, the last room wins.
                if (videosystems.Any(v => room.VideoSytemsIds.Contains(v.UniqueId)))
                {
                    List<VideoSystemVM> listToLookAt = videosystems.Where(v => room.VideoSytemsIds.Contains(v.UniqueId))
                        .ToList();

                    foreach (VideoSystemVM item in listToLookAt)
                    {
                        item.RoomID = room.UniqueId;
                    }
                }
            }
        }

        // Re-serialised from the deserialised list, so properties that VideoSystemVM does not
        // model are dropped from the returned value.
        return JsonConvert.SerializeObject(videosystems);
    }

    /// <summary>
    /// Rewrites config.Value in place so secrets are masked. The branch is chosen first by
    /// lower-cased Type (password, connections, videosystems) and otherwise by ConfigId.
    /// </summary>
    private void DecryptPasswords(Config config)
    {
        string? configValue = config.Type.ToLower();
        // Configs without a value are left exactly as they are.
        if (!config.HasValue)
        {
            return;
        }

        if (configValue == "password")
        {
            string? value = JsonConvert.DeserializeObject<string>(config.Value);
            if (value != null)
            {
                // The stored value is a JSON string. It is decrypted only to measure its length
                // and is then replaced by that many asterisks. For example, a decrypted "abc"
                // returns as the JSON string "***".
                config.Value = EncryptionHelper.tryDecrypt(value);
                config.Value = JsonConvert.SerializeObject(config.Value = "".PadRight(config.Value.Length, '*'));
            }
        }
        else if (configValue == "connections")
        {
            // Reads the Connections value from the database again instead of using config.Value,
            // so what is returned is the stored list, not the one passed in. The call blocks on
            // the task's Result.
            string? val = _dbHandler.GetConfigValue((int)ConfigIds.Connections).Result;
            if (!string.IsNullOrEmpty(val))
            {
                List<Connection>? connectionsVal = ConnectionsHelper.GetConnections(val);

                if (connectionsVal != null)
                {
                    foreach (Connection connection in connectionsVal)
                    {
                        // Each connection handles its own password fields before the list is
                        // re-serialised.
                        connection.ObfuscatePass();
                    }
                }

                config.Value = JsonConvert.SerializeObject(connectionsVal);
            }
        }
        else if (configValue == "videosystems")
        {
            List<VideoSystemVM>? videoSystems =
                JsonConvert.DeserializeObject<List<VideoSystemVM>>(config.Value);
            if (videoSystems != null)
            {
                // Maps each encrypted password to its decrypted form. Systems that share a stored
                // password are decrypted only once, and later ones take the cached value.
                Dictionary<string, string> otherPasswords = new();

                foreach (VideoSystemVM? videoSystem in videoSystems)
                {
                    if (otherPasswords.ContainsKey(videoSystem.Password))
                    {
                        videoSystem.Password = otherPasswords[videoSystem.Password];
                    }
                    else
                    {
                        string oldEncryptedPassword = videoSystem.Password;
                        videoSystem.Password = EncryptionHelper.tryDecrypt(videoSystem.Password);
                        otherPasswords.Add(oldEncryptedPassword, videoSystem.Password);

                        videoSystem.ObfuscatePass();
                    }
                }

                // Clears the cached plain passwords before the list is re-serialised.
                otherPasswords.Clear();

                config.Value = JsonConvert.SerializeObject(videoSystems);
            }
        }
        else if (config.ConfigId == (int)ConfigIds.AuthorisationType)
        {
            // Auth types and the Nginx certificate are matched by ConfigId, not Type, so these
            // branches run only when the Type is none of the three names above.
            AuthTypeInformation? authtype = JsonConvert.DeserializeObject<AuthTypeInformation>(config.Value);
            if (authtype != null)
            {
                authtype.ObfuscatePass();
                config.Value = JsonConvert.SerializeObject(authtype);
            }
        }
        else if (config.ConfigId == (int)ConfigIds.NginxCertificate)
        {
            NginxCertificateViewModel? certificate = JsonConvert.DeserializeObject<NginxCertificateViewModel>(config.Value);
            if (certificate != null)
            {
                certificate.ObfuscatePass();
                config.Value = JsonConvert.SerializeObject(certificate);
            }
        }
    }

    /// <summary>
    /// The reverse of DecryptPasswords on the save path. Every config first goes through the
    /// secrets helper, and then the passwords of each video system are encrypted.
    /// </summary>
    private List<Config> EncryptPasswords(List<Config> configs)
    {
        //encrypt passwords
        foreach (Config? config in configs)
        {
            string? configValue = config.Type.ToLower();

            // Only the helper's Value is kept. Any other changes on the returned object are not
            // copied back.
            config.Value = _passwordHelper.CheckConfigForSecretsAndPassword(config).Value;

            if (config.HasValue && configValue == "videosystems" && config.HasValue)
            {
                List<VideoSystemViewModel>? videoSystems =
                    JsonConvert.DeserializeObject<List<VideoSystemViewModel>>(config.Value);
                if (videoSystems == null)
                {
                    return configs;
                }

                // Keyed by plain password, so identical passwords are encrypted once and share the
                // same stored ciphertext.
                Dictionary<string, string> otherPasswords = new();

                foreach (VideoSystemViewModel? videoSystem in videoSystems)
                {
                    if (otherPasswords.ContainsKey(videoSystem.Password))
                    {
                        videoSystem.Password = otherPasswords[videoSystem.Password];
                    }
                    else
                    {
                        string oldPassword = videoSystem.Password;
                        videoSystem.Password = EncryptionHelper.tryEncrypt(videoSystem.Password);
                        otherPasswords.Add(oldPassword, videoSystem.Password);
                    }
                }

                otherPasswords.Clear();

                config.Value = JsonConvert.SerializeObject(videoSystems);
            }

           
        }

        return configs;
    }

    /// <summary>
    /// Saves through UpdateConfigValues, then creates a configuration set named "Publish" and
    /// publishes it. The publish step runs whatever the update returned.
    /// </summary>
    [HttpPut("valueswithpublish")]
    public async Task<List<Config>> UpdateConfigValuesWithPublish([FromBody] List<Config> configs)
    {
        ActionResult<List<Config>> rVal = await UpdateConfigValues(configs);

        int configurationSetId = await _dbHandler.CreateConfigurationSet("Publish");
        await _dbHandler.PublishConfigurationSet(configurationSetId);

        // Falls back to an empty list when the inner result's Value is null.
        return rVal.Value ?? new List<Config>();
    }

    /// <summary>
    /// Update a certain config in the database
    /// </summary>
    /// <param name="configs"></param>
    /// <returns></returns>
    [HttpPut("values")]
    public async Task<ActionResult<List<Config>>> UpdateConfigValues([FromBody] List<Config> configs)
    {
        string codeLocation = _fullClassName + ".UpdateConfigValues";
        string functionality = "Config Tool - Update";

        try
        {
            // Validation runs on the whole batch before any change. One invalid config rejects all
            // of them with a 400 and an audit failure.
            _configValidator.ValidateConfig(configs);
        }
        catch (ValidationException ex) 
        { 
            _auditLogger.AuditFailure(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, functionality) { ExtraDetails = $"Validation exception", Error = ex.Message });
            return BadRequest(ex.Message);
        }

        // Configs of type "literal" are removed here and are never saved. The comparison is
        // case-sensitive.
        configs = configs.Where(c => c.Type != "literal").ToList();

        int videoSystemConfigId = (int)ConfigIds.VideoSystems;
        int connectionsConfigId = (int)ConfigIds.Connections;

        // This else-if chain runs at most one pre-step per batch, in this priority: Cisco sensors,
        // video systems, connections, KeyValues, old key values. A batch holding both video
        // systems and connections gets only the video system step.
        if (configs.Any(c => c.Type.ToLower() == "ciscosensors"))
        {
            var helper = new CiscoSensorHelper(_dbHandler, _coreDbHandler);
            // Cisco sensor configs are applied through the helper's SetEnabled and then taken out
            // of the batch, so they are not saved as ordinary config values.
            await helper.SetEnabled(configs.Where(c => c.Type.ToLower() == "ciscosensors").ToList());
            configs = configs.Where(c => c.Type != "ciscosensors").ToList();
        }
        else if (configs.Any(c => c.ConfigId == videoSystemConfigId))
        {
            Config config = configs.First(c => c.ConfigId == videoSystemConfigId);
            var helper = new VideoSystemHelper(_dbHandler, _coreDbHandler);
            // Given the new video system JSON before it is saved, so the helper can compare IPs
            // against what is stored.
            await helper.ClearDhcpIfNewIP(config.Value);
        }
        else if (configs.Any(c => c.ConfigId == connectionsConfigId))
        {
            Config newConfig = configs.First(c => c.ConfigId == connectionsConfigId);
            // Runs the connection list through ForceDefaultMCU before it is encrypted and saved.
            newConfig.Value = ConnectionsHelper.ForceDefaultMCU(newConfig.Value);
        }
        else if (configs.Any(c => c.ConfigId == (int)ConfigIds.KeyValues))
        {
            configs = CleanKeyValues(configs);
            // Cleanup runs before the license step, so the offline license key is read from the
            // cleaned key values. The license step may append the License config to the batch.
            configs =  await HandleOfflineLicense(configs);
        }
        else if (configs.Any(c => c.ConfigId == (int)ConfigIds.KeyValues_Old1 ||
                                   c.ConfigId == (int)ConfigIds.KeyValues_Old2 ||
                                   c.ConfigId == (int)ConfigIds.KeyValues_Old3))
        {
            // Editing any of the three old key-value configs triggers removal of their entries
            // from the combined KeyValues config. The call is not awaited.
            RemoveOldKeyValues();
        }

        if (configs.Any(c => c.ConfigId == (int)ConfigIds.CompanyName))
        {
            // Company name and welcome message are cleaned independently of the chain above, so
            // they are handled in every batch that contains them.
            configs = CleanTextValues(configs, ConfigIds.CompanyName);
        }

        if (configs.Any(c => c.ConfigId == (int)ConfigIds.WelcomeMessage))
        {
            configs = CleanTextValues(configs, ConfigIds.WelcomeMessage);
        }

        // Encryption is the last change before saving, after cleanup, so stored passwords are
        // encrypted versions of the final values.
        configs = EncryptPasswords(configs);

        List<Config> configsUpdated = await _dbHandler.UpdateConfigs(configs);
        // The response lists the configs that the handler reports as not updated. An empty list
        // means every config was saved.
        List<Config> configsNotUpdated = await _dbHandler.GetConfigsNotUpdated(configs);

        if (configsUpdated != null && configsUpdated.Any())
        {
            foreach (Config config in configsUpdated)
            {
                // One audit success entry per updated config, labelled with the config's Label.
                _auditLogger.AuditSuccess(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, functionality) { ExtraDetails = config.Label });
            }
        }

        return Ok(configsNotUpdated);
    }

    /// <summary>
    /// Removes any script tags from the given text config.
    /// </summary>
    /// <param name="allConfig"></param>
    /// <param name="configId"></param>
    /// <returns></returns>
    private List<Config> CleanTextValues(List<Config> allConfig, ConfigIds configId)
    {
        // The value is a JSON string literal. For example, "\"Hi\"" is deserialised to Hi,
        // cleaned, and serialised back as a quoted string.
        Config config = allConfig.First(c => c.ConfigId == (int)configId);
        if (config == null || string.IsNullOrEmpty(config.Value)) return allConfig;
        string? value = JsonConvert.DeserializeObject<string>(config.Value);
        if (value == null) return allConfig;
        string cleanValue = StringCleanup.CleanString(value);
        config.Value = JsonConvert.SerializeObject(cleanValue);
        return allConfig;
    }

    private List<Config> CleanKeyValues(List<Config> allConfig)
    {
        // Cleans both the Id and the Name of every key-value pair, then writes the list back into
        // the same config object.
        Config config = allConfig.First(c => c.ConfigId == (int)ConfigIds.KeyValues);
        if (config == null || string.IsNullOrEmpty(config.Value)) return allConfig;

        List<IdAndName>? keyValues = JsonConvert.DeserializeObject<List<IdAndName>>(config.Value);
        if (keyValues == null) return allConfig;

        foreach (IdAndName kv in keyValues)
        {

            kv.Id = StringCleanup.CleanString(kv.Id);
            kv.Name = StringCleanup.CleanString(kv.Name);
        }

        config.Value = JsonConvert.SerializeObject(keyValues);
        return allConfig;
    }

    /// <summary>
    /// Moves offline license out of encrypted key field and moves to license field
    /// </summary>
    /// <param name="allConfig"></param>
    /// <returns></returns>
    private async Task<List<Config>> HandleOfflineLicense(List<Config> allConfig)
    {
        // Compares the offline license in KeyValues with the stored License config and appends an
        // updated License config to the batch when they differ. UpdateConfigs then saves it
        // together with the key values.
        Config config = allConfig.First(c => c.ConfigId == (int)ConfigIds.KeyValues);
        if (config == null || string.IsNullOrEmpty(config.Value)) return allConfig;

        List<IdAndName>? keyValues = JsonConvert.DeserializeObject<List<IdAndName>>(config.Value);
        if (keyValues == null) return allConfig;

        var licenseDbConfig = await _dbHandler.GetConfig(ConfigIds.License);
        SynergyLicense? licenseConfig = null;
        if (licenseDbConfig.HasValue)
        {
            licenseConfig = JsonConvert.DeserializeObject<SynergyLicense>(licenseDbConfig.Value);
        }

        // The key is matched case-insensitively here, unlike the exact match in
        // DecryptOfflineLicense.
        IdAndName? offLineLicenceKeyToAccess = keyValues.FirstOrDefault(x =>
            x.Id.EqualsIgnoreCase(AdvancedConfigNameHelper.Suite.SuiteOfflineLicense));

        if (offLineLicenceKeyToAccess == null || string.IsNullOrEmpty(offLineLicenceKeyToAccess.Name))
        {
            //If no license is provided in key field and license name is an offline license, clear it. It means the license is removed.

            if (licenseConfig != null && licenseConfig.HasOfflineLicense)
            {

                licenseDbConfig.Value = JsonConvert.SerializeObject(new SynergyLicense());
                // DataFreshness is set to the current UTC time on the appended License config in
                // both the clear and the replace paths.
                licenseDbConfig.DataFreshness = DateTime.UtcNow;
                allConfig.Add(licenseDbConfig);
            }
            return allConfig;
        }

        var parsedLicense = ParseOfflineLicense(offLineLicenceKeyToAccess.Name);
      
        // Stored License is compared with the raw key text. If it is the same key, nothing is
        // appended, so saving again with an unchanged key does not rewrite the license.
        if (licenseConfig == null || licenseConfig.License != parsedLicense.License)
        {
            licenseDbConfig.Value = JsonConvert.SerializeObject(parsedLicense);
            licenseDbConfig.DataFreshness = DateTime.UtcNow;
            allConfig.Add(licenseDbConfig);
        }
      
        return allConfig;
    }

 

    /// <summary>
    /// Always returns a license with the raw key and HasOfflineLicense set. Expiry, validity and
    /// the other fields are filled only when the parser accepts the key, so an unparseable key is
    /// still stored but stays not Valid.
    /// </summary>
    private SynergyLicense ParseOfflineLicense(string offlineLicense)
    {
        var client = new LicenseReader();
        var parser = new GatsbyLicenseParser(_logger);
        var licenseDTO = parser.ParseLicense(offlineLicense, null);

        var licenseConfig = new SynergyLicense();
        licenseConfig.License = offlineLicense;
        licenseConfig.HasOfflineLicense = true;

        if (licenseDTO != null)
        {
            licenseConfig.Expires = licenseDTO.ContractExpireAt;
            licenseConfig.Valid = true;
            client.ConvertToLicenseObject(licenseDTO, ref licenseConfig);
        }

        return licenseConfig;
    }

    /// <summary>
    /// Old Key Value caused issues with database when key fields were stored in multiple configs.
    /// Migrating old key values to their own configs.
    /// </summary>
    /// <param name="configs"></param>
    /// <returns></returns>
    private async Task MigrateOldKeyValues(List<Config> configs)
    {
        // Fills the three separate old key-value configs shown in the section from the matching
        // entries of the combined KeyValues config. This changes only the objects being returned,
        // not the database.
        Config? allButtons = await _dbHandler.GetConfig(ConfigIds.KeyValues);

        if (allButtons == null || string.IsNullOrEmpty(allButtons.Value))
        {
            return;
        }

        string forwardedMeetingNotifications = "join.forwardedmeetingnotifications";
        string acceptedForwardedMeetingNotifications = "join.acceptedforwardedmeetingnotifications";
        string incompatibleMeetingRoomNotifications = "join.incompatiblemeetingroomnotifications";

        List<IdAndName>? keyValues = JsonConvert.DeserializeObject<List<IdAndName>>(allButtons.Value);

        if (keyValues != null && keyValues.Any(kv => kv.Id == forwardedMeetingNotifications))
        {
            if (configs.Any(c => c.ConfigId == (int)ConfigIds.KeyValues_Old1))
            {
                Config connected = configs.First(c => c.ConfigId == (int)ConfigIds.KeyValues_Old1);
                IdAndName fwdMeetingKeyV = keyValues.First(kv => kv.Id == forwardedMeetingNotifications);
                // Values are stored as lower-case "true" or "false". For example, a Name of "Yes"
                // becomes "true", and "no" becomes "false".
                connected.Value = GetBool(fwdMeetingKeyV.Name).ToString().ToLower();
            }
        }

        if (keyValues != null && keyValues.Any(kv => kv.Id == acceptedForwardedMeetingNotifications))
        {
            if (configs.Any(c => c.ConfigId == (int)ConfigIds.KeyValues_Old2))
            {
                Config displayed = configs.First(c => c.ConfigId == (int)ConfigIds.KeyValues_Old2);
                IdAndName fwdMeetingKeyV = keyValues.First(kv => kv.Id == acceptedForwardedMeetingNotifications);
                displayed.Value = GetBool(fwdMeetingKeyV.Name).ToString().ToLower();
            }
        }

        if (keyValues != null && keyValues.Any(kv => kv.Id == incompatibleMeetingRoomNotifications))
        {
            if (configs.Any(c => c.ConfigId == (int)ConfigIds.KeyValues_Old3))
            {
                Config dialog = configs.First(c => c.ConfigId == (int)ConfigIds.KeyValues_Old3);
                IdAndName fwdMeetingKeyV = keyValues.First(kv => kv.Id == incompatibleMeetingRoomNotifications);
                dialog.Value = GetBool(fwdMeetingKeyV.Name).ToString().ToLower();
            }
        }
    }

    public bool GetBool(string key)
    {
        // Trimmed and upper-cased before matching, so " yes " and "1" give true. Every other
        // string gives false.
        switch (key.ToUpper().Trim())
        {
            case "TRUE":
            case "YES":
            case "1":
                {
                    return true;
                }
        }

        return false; //default

    }

    /// <summary>
    /// If the old key values config is updated, remove the old values. 
    /// </summary>
    private async void RemoveOldKeyValues()
    {
        // Deletes the three old notification entries from the combined KeyValues config and saves
        // the list back, so they are not migrated again on the next page view.
        Config? allButtons = await _dbHandler.GetConfig(ConfigIds.KeyValues);

        if (allButtons == null || string.IsNullOrEmpty(allButtons.Value))
        {
            return;
        }

        string forwardedMeetingNotifications = "join.forwardedmeetingnotifications";
        string acceptedForwardedMeetingNotifications = "join.acceptedforwardedmeetingnotifications";
        string incompatibleMeetingRoomNotifications = "join.incompatiblemeetingroomnotifications";

        List<IdAndName>? keyValues = JsonConvert.DeserializeObject<List<IdAndName>>(allButtons.Value);
        if (keyValues != null)
        {
            keyValues.RemoveAll(k => k.Id == forwardedMeetingNotifications);
            keyValues.RemoveAll(k => k.Id == acceptedForwardedMeetingNotifications);
            keyValues.RemoveAll(k => k.Id == incompatibleMeetingRoomNotifications);
        }

        // The write happens even when no entry matched.
        await _dbHandler.UpdateConfigById((int)ConfigIds.KeyValues, JsonConvert.SerializeObject(keyValues));
    }

    [HttpPut("getconfiglinks")]
    public async Task<List<LinkItems>> GetConfigLink([FromBody] List<int> id)
    {
        // The body is a list of config ids, which is why this read uses PUT. Matching link items
        // come straight from the handler.
        List<LinkItems> linkItems = await _dbHandler.GetConfigLink(id);

        return linkItems;
    }

    [HttpPost("postjsonfile")]
    public string PostJsonFile(IFormFile file)
    {
        // The file must pass the JSON text check and also have a ".json" extension, compared in
        // lower case. Either failure returns an empty string instead of an error.
        if (!FileSecurityChecker.IsValidTextFile(file, FileSecurityChecker.FileType.Json))
        {
            return string.Empty;
        }

        string? fileExtension = Path.GetExtension(file.FileName).ToLower();

        if (!fileExtension.Equals(".json")) { return string.Empty; }

        try
        {
            StringBuilder sb = new StringBuilder();

            using StreamReader reader = new StreamReader(file.OpenReadStream());
            // Reads line by line with AppendLine, so line endings become Environment.NewLine and a
            // trailing newline is added. The text is returned unparsed.
            while (reader.Peek() >= 0)
            {
                sb.AppendLine(reader.ReadLine());
            }

            return sb.ToString();
        }
        catch
        {
            // Any read failure is hidden and returns an empty string, which looks the same as a
            // rejected file.
            return string.Empty;
        }
    }

    [HttpGet("GetTelvaRoServices")]
    public List<TelvaRoService> GetTelvaRoServices()
    {
        return _coreDbHandler.GetServices();
    }

    [HttpGet("GetEndpointStatusValues")]
    [ResponseCache(Duration = 60)]
    public List<EndpointStatusValue> GetEndpointStatusValues(string videosystemId)
    {
        // An empty id, or one over 256 characters, returns an empty list without calling the
        // handler.
        if (string.IsNullOrEmpty(videosystemId) || videosystemId.Length > 256)
        {
            return new List<EndpointStatusValue>();
        }

        return _joinDbHandler.GetEndpointStatusValues(videosystemId);
    }
}
