/*
 * Lets callers snapshot, list, restore, publish, delete, export and import configuration sets, and
 * checks a set before it is published. Most endpoints pass through to IDbHandler and write an
 * audit record when the audit logger asks for one. GetConfig is the shared read path: id 0 reads
 * through the handler's GetConfig overload, and any other id reads that set's stored copy. The
 * publish endpoints reinitialise DeployedConfigCache after publishing, so the cache reflects what
 * was just deployed. Import rebuilds the full config list with the imported values, validates it,
 * and only then hands the container to the database.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Security;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Config.Library.Utils;
using DorviLia.ConfigTool.Code;
using DorviLia.ConfigTool.Models;
using DorviLia.DalroTra.Models;
using System.Text;
using static DorviLia.Appliance.Core.Library.Config.Models.VideoSystem.VideosystemMacros;

namespace DorviLia.ConfigTool.Controllers
{
	public class KeyValue
	{
		public string Key { get; set; } = string.Empty;
		public string Value { get; set; } = string.Empty;
	}

	[Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
	[Route("api/[controller]")]
	[ApiController]
	public class ConfigurationSetController : ControllerBase
	{
		private readonly IDbHandler _dbHandler;
		private readonly HeartBeatConfig _heartBeatConfig;
		private readonly DeployedConfigCache _deployedConfigCache;
		private readonly ConfigValidator _configValidator;
		private readonly IAuditLogger _auditLogger;

		/// <summary>
		/// Falls back to the bare class name if FullName is null; used as the prefix for audit code
		/// locations.
		/// </summary>
		private static readonly string _fullClassName = typeof(ConfigurationSetController).FullName ?? "ConfigurationSetController";

		public ConfigurationSetController(IDbHandler dbHandler, IOptions<HeartBeatConfig> heartBeatConfig, DeployedConfigCache deployedConfigCache, ConfigValidator configValidator, IAuditLogger auditLogger)
		{
			_dbHandler = dbHandler;
			// The options value is read once here, so Export uses the version held when the
			// controller was built.
			_heartBeatConfig = heartBeatConfig.Value;
			_deployedConfigCache = deployedConfigCache;
			_configValidator = configValidator;
			_auditLogger = auditLogger;
		}

		[HttpGet]
		public ActionResult<List<ConfigurationSet>> Get(string label)
		{
			// A null label gives a null Length, and the lifted comparison is false, so null gets
			// past this check and is defaulted below.
			if (label?.Length > 256)
			{
				return BadRequest("Label cannot be longer than 256 characters");
			}
			
			// For example, a request with no label creates a set named "Backup".
			if (string.IsNullOrEmpty(label))
			{
				label = "Backup";
			}
			// The snapshot is created before the audit entry and the list are produced, and the
			// returned list is every configuration set, not just the new one.
			_ = _dbHandler.CreateConfigurationSet(label!);

			if (_auditLogger.ShouldAudit())
			{
				var codeLocation = $"{_fullClassName}.Get";
				_auditLogger.AuditSuccess(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, "Create Backup Configuration Set") { ExtraDetails = "Label: " + label });
			}
			return Ok(_dbHandler.GetConfigurationSets());
		}

		[HttpGet("GetConfigurationSets")]
		public List<ConfigurationSet> GetConfigurationSets()
		{
			return _dbHandler.GetConfigurationSets();
		}

		[HttpPut("Restore")]
		public void Restore(int configurationSetId)
		{
			// The audit entry is written before the restore call is made.
			if (_auditLogger.ShouldAudit())
			{
				var codeLocation = $"{_fullClassName}.Restore";
				_auditLogger.AuditSuccess(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, "Restore Configuration Set") { ExtraDetails = $"ConfigurationSetId: {configurationSetId}" });
			}

			_= _dbHandler.RestoreConfigurationSet(configurationSetId);
		}

		/// <summary>
		/// The stored value is a JSON string, so it is deserialized as a string before comparing.
		/// Matching ignores case: "Meet@x" and "meet@X" collide. The problem is added to the shared
		/// list and also returned, or an empty string is returned when there is no clash.
		/// </summary>
		private string CheckIfAddressAlreadyInUse(int configurationSetId, List<string> validationProblems, ConfigIds configIdToCheck, List<RoomsViewModel> rooms)
		{
			Config.Library.Models.DatabaseModels.Config roomAudioConfig = GetConfig(configurationSetId, configIdToCheck);
			if (roomAudioConfig != null && roomAudioConfig.HasValue)
			{
				string? sourceMicVsMeetingAddress = JsonConvert.DeserializeObject<string>(roomAudioConfig.Value!);
				if (rooms.Any(r => r.Address.ToLower() == sourceMicVsMeetingAddress!.ToLower()))
				{
					string validationProblem = $"Address {sourceMicVsMeetingAddress} used in rooms and also in {roomAudioConfig.Label}";
					validationProblems.Add(validationProblem);
					return validationProblem;
				}
			}
			return string.Empty;
		}

		private Config.Library.Models.DatabaseModels.Config GetConfig(int configurationSetId, ConfigIds configId)
		{
			// Id 0 reads through the handler's GetConfig overload, blocking on its task; any other
			// id reads that configuration set's copy of the config.
			if (configurationSetId == 0)
			{
				return _dbHandler.GetConfig(configId).Result;
			}
			else
			{
				return _dbHandler.GetConfigurationSetConfig(configurationSetId, configId);
			}
		}

		[HttpGet("GetDeployedConfig")]
		public Config.Library.Models.DatabaseModels.Config GetDeployedConfig(ConfigIds configId)
		{
			return _dbHandler.GetDeployedConfigurationSetConfig(configId);
		}

		private List<RoomsViewModel> GetRooms(int configurationSetId)
		{
			Config.Library.Models.DatabaseModels.Config roomsConfig = GetConfig(configurationSetId, ConfigIds.Rooms);

			List<RoomsViewModel> rooms = new List<RoomsViewModel>();

			// An empty or null stored value yields an empty list rather than null.
			if (!String.IsNullOrEmpty(roomsConfig.Value))
			{
				rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomsConfig.Value!)!;
			}

			return rooms;
		}

		[HttpGet("CheckBeforePublish")]
		public List<string> CheckBeforePublish(int configurationSetId)
		{
			List<string> validationProblems = new List<string>();

			List<RoomsViewModel> rooms = GetRooms(configurationSetId);

			// With no rooms, every later check is skipped, including the license and in-room
			// booking checks.
			if (rooms == null || rooms.Count == 0)
			{
				return validationProblems;
			}

			CheckForDuplicateRoomUris(validationProblems, rooms);

			// The return values are discarded; callers rely only on the messages added to
			// validationProblems.
			_ = CheckIfAddressAlreadyInUse(configurationSetId, validationProblems, ConfigIds.SourceMicInputMicVsMeetingAddressLocal, rooms);
			_ = CheckIfAddressAlreadyInUse(configurationSetId, validationProblems, ConfigIds.SourceMicInputMicVsMeetingAddressRemote, rooms);
			_ = CheckIfAddressAlreadyInUse(configurationSetId, validationProblems, ConfigIds.SourceMicInputChannel5MicVsMeetingAddress, rooms);
			
			Config.Library.Models.DatabaseModels.Config licenseConfig = GetConfig(configurationSetId, ConfigIds.License);

			// When no license is stored, a default SynergyLicense is used, and the limits below
			// apply only if its Valid flag is set.
			SynergyLicense? license = new SynergyLicense();
			if (!String.IsNullOrEmpty(licenseConfig.Value))
			{
				license = JsonConvert.DeserializeObject<SynergyLicense>(licenseConfig.Value!)!;
			}
			Config.Library.Models.DatabaseModels.Config videoConfig = GetConfig(configurationSetId, ConfigIds.VideoSystems);
			List<VideoSystemViewModel>? videoSystemViewModels = new List<VideoSystemViewModel>();
			if (!String.IsNullOrEmpty(videoConfig.Value))
			{
				videoSystemViewModels = JsonConvert.DeserializeObject<List<VideoSystemViewModel>>(videoConfig.Value!)!;
			}

			int numEnabledRooms = rooms != null ? rooms!.Where(r => r.Enabled).Count() : 0;
		
			// Rooms and video systems are each compared with NumberOfVideoSystems. For example, 5
			// enabled rooms with a license for 4 adds one problem; disabled rooms are not counted.
			if (license != null && license.Valid && numEnabledRooms > license.NumberOfVideoSystems)
			{
				validationProblems.Add($"Attempting to publish {numEnabledRooms} enabled rooms when your license allows {license.NumberOfVideoSystems}");
			}

			if (license != null && license.Valid && videoSystemViewModels != null)
			{
				int numEnabledVideoSystems = videoSystemViewModels!.Where(v => v.Enabled).Count();
				if (numEnabledVideoSystems > license.NumberOfVideoSystems)
				{
					validationProblems.Add($"Attempting to publish {numEnabledVideoSystems} video systems when your license allows {license.NumberOfVideoSystems}");
				}
			}

			if (videoSystemViewModels != null && videoSystemViewModels.Count > 0)
			{
				// The organiser email is required only when at least one video system has in-room
				// booking switched on.
				if (videoSystemViewModels.Any(v => v.VideosystemMacros != null && v.VideosystemMacros.InRoomBooking == true))
				{
					Config.Library.Models.DatabaseModels.Config inRoomBookingOrganiserEmail = GetConfig(configurationSetId, ConfigIds.InRoomBookingOrganiserEmail);
					// "\"\"" is the JSON encoding of an empty string, so a stored empty string
					// counts as missing too.
					if (string.IsNullOrEmpty(inRoomBookingOrganiserEmail.Value) || inRoomBookingOrganiserEmail.Value == "\"\"")
					{
						validationProblems.Add("In-room booking enabled but no organiser email has been entered");
					}
				}
			}

			return validationProblems;
		}

		private static void CheckForDuplicateRoomUris(List<string> validationProblems, List<RoomsViewModel> rooms)
		{
			// This gate groups all rooms, including disabled ones and ones with empty addresses.
			// The listing below keeps only enabled rooms with addresses, so a clash that involves
			// a disabled room passes the gate but adds no message.
			if (rooms.GroupBy(x => x.Address.ToLower()).Any(g => g.Count() > 1))
			{
				// For enabled rooms "A", "a" and "B", the group for "a" has two entries and a
				// single message names "A", the first room in that group.
				var duplicateRooms = rooms
					.Where(r => r.Enabled && !String.IsNullOrEmpty(r.Address))
					.GroupBy(r => r.Address.ToLower())
					.Where(r => r.Count() > 1)
					.Select(x => x.First()) // Take the first element of each duplicate group
					.ToList();

				foreach (var duplicateRoom in duplicateRooms)
				{
					validationProblems.Add($"Duplicate Room Uri {duplicateRoom.Address}. Please correct or remove this room.");
				}
			}
		}

		private bool AdvanceKeyValueIsOn(string value)
		{
			if (string.IsNullOrEmpty(value))
				return false;
			
			// Matching ignores case and surrounding spaces, so " yes " and "True" count as on, and
			// anything other than TRUE, YES or 1 counts as off.
			value = value.ToUpper().Trim();

			if ((value == "TRUE") || (value == "YES") || (value == "1"))
				return true;
			else
				return false;
		}

		private IdAndName GetSingleAdvancedconfigvalue(int configurationSetId, ConfigIds configId, string id)
		{
			Config.Library.Models.DatabaseModels.Config advancedConfig = GetConfig(configurationSetId, configId);
			if (advancedConfig.HasValue)
			{
				List<IdAndName>? advancedConfigValues = JsonConvert.DeserializeObject<List<IdAndName>>(advancedConfig.Value!);

				if (advancedConfigValues != null && advancedConfigValues.Count > 0)
				{
					// Ids are compared exactly, case included. Null is returned when the config
					// has no value, deserializes to an empty list, or has no matching entry.
					return advancedConfigValues.Where(a => a != null && a.Id == id).FirstOrDefault();
				}
			}
			return null;
		}

		[HttpPut("BackupAndPublish")]
		public async Task<ActionResult<ConfigPublishDetails>> BackupAndPublish()
		{
			// The set labelled "Publish Current" is created first, and its returned id is the one
			// that gets published.
			int configurationSetId = await _dbHandler.CreateConfigurationSet("Publish Current");
			await _dbHandler.PublishConfigurationSet(configurationSetId);

			ConfigPublishDetails configPublishDetails = new ConfigPublishDetails();
			configPublishDetails.ConfigurationSets = _dbHandler.GetConfigurationSets();

			// The Keycloak flag is read from the deployed AuthType config, which is read after the
			// publish call above.
			DorviLia.Config.Library.Models.DatabaseModels.Config? keyCloakSetting = _dbHandler.GetDeployedConfigurationSetConfig(ConfigIds.AuthType);
			if (keyCloakSetting.HasValue)
			{
				AuthTypeInformation? keyCloak = JsonConvert.DeserializeObject<AuthTypeInformation>(keyCloakSetting.Value!);
				if (keyCloak != null)
				{
					configPublishDetails.KeyCloakTurnedOn = keyCloak!.KeycloakOn;
				}
			}

			// Initialise runs after publishing so that HasMessageBar reflects the newly deployed
			// configuration.
			_deployedConfigCache.Initialise();

			configPublishDetails.HasMessageBar = _deployedConfigCache.HasMessageBar;

			if (_auditLogger.ShouldAudit())
			{
				var codeLocation = $"{_fullClassName}.BackupAndPublish";
				_auditLogger.AuditSuccess(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, "Publish Configuration Set") { ExtraDetails = $"ConfigurationSetId: {configurationSetId}" });
			}

			return Ok(configPublishDetails);
		}

		[HttpPut("Publish")]
		public ConfigPublishDetails Publish(int configurationSetId)
		{
			// The call's return value is discarded; the set list and AuthType are read next
			// through the same handler.
			_ = _dbHandler.PublishConfigurationSet(configurationSetId);

			ConfigPublishDetails configPublishDetails = new ConfigPublishDetails();
			configPublishDetails.ConfigurationSets = _dbHandler.GetConfigurationSets();

			DorviLia.Config.Library.Models.DatabaseModels.Config? keyCloakSetting = _dbHandler.GetDeployedConfigurationSetConfig(ConfigIds.AuthType);
			if (keyCloakSetting.HasValue)
			{
				// Unlike BackupAndPublish, this path does not check the deserialized object for
				// null before reading KeycloakOn.
				AuthTypeInformation keyCloak = JsonConvert.DeserializeObject<AuthTypeInformation>(keyCloakSetting.Value!)!;
				configPublishDetails.KeyCloakTurnedOn = keyCloak.KeycloakOn;
			}

			_deployedConfigCache.Initialise();

			configPublishDetails.HasMessageBar = _deployedConfigCache.HasMessageBar;

			if (_auditLogger.ShouldAudit())
			{
				var codeLocation = $"{_fullClassName}.Publish";
				_auditLogger.AuditSuccess(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, "Publish Configuration Set") { ExtraDetails = $"ConfigurationSetId: {configurationSetId}" });
			}

			return configPublishDetails;
		}

		[HttpDelete("Remove")]
		public List<ConfigurationSet> Remove(int configurationSetId)
		{
			// The response is the refreshed list of sets that remain.
			_dbHandler.RemoveConfigurationSet(configurationSetId);
			return GetConfigurationSets();
		}

		[HttpGet("Export")]
		public FileResult Export(bool includeLicenses)
		{
			var export = _dbHandler.GetExportData(includeLicenses);

			// The export is stamped with the configured version before it is serialized as UTF-8
			// JSON.
			export.ConfigVersion = _heartBeatConfig.Version;
			var jsonData = JsonConvert.SerializeObject(export);
			var returnData = Encoding.UTF8.GetBytes(jsonData);
			// The "o" format gives a round-trip UTC timestamp, and the suffix records whether
			// licenses are included, so the two exports of the same moment get different names.
			var filename = $"config-{DateTime.UtcNow.ToString("o")}{(includeLicenses ? " (plus licenses)" : " (no licenses)")}.synergy";

			if (_auditLogger.ShouldAudit())
			{
				var codeLocation = $"{_fullClassName}.Export";
				_auditLogger.AuditSuccess(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, "Export Config"));
			}
			return File(returnData, "application/json", filename);
		}

		[HttpPost("Import")]
		public async Task<ImportResponse> Import([FromForm] IFormFile file)
		{
			var codeLocation = $"{_fullClassName}.Import";
			var functionality = "Import Config";
			ImportResponse response = new ImportResponse() { Success = false };


			// Failures are audited without checking ShouldAudit, whereas successes are audited
			// only when ShouldAudit returns true.
			if (!FileSecurityChecker.IsValidTextFile(file, FileSecurityChecker.FileType.Synergy))
			{
				var errorMessage = "Incorrect file";
				_auditLogger.AuditFailure(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, functionality) { Error = errorMessage });
				response.Message = errorMessage;
				return response;
			}

			string fileData;
			using (var sr = new StreamReader(file.OpenReadStream()))
			{
				fileData = sr.ReadToEnd();
			}

			ConfigExportContainer? import;
			try
			{
				import = JsonConvert.DeserializeObject<ConfigExportContainer>(fileData);
			}
			catch
			{
				var errorMessage = "Incorrect file format";
				_auditLogger.AuditFailure(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, functionality) { Error = errorMessage });
				response.Message = errorMessage;
				return response;
			}

			// A JSON "null" body returns Success false with no message and no audit entry.
			if (import == null)
				return response;

			var configs = await _dbHandler.GetAllConfigs();

			// Every value is cleared first, so a config missing from the import is validated as
			// null, not with its current value.
			foreach (var exportConfig in configs)
			{
				exportConfig.Value = null;
			}

			foreach (var importConfig in import.Config)
			{
				// Imported entries whose ConfigId matches no known config are ignored, and when an
				// id appears twice the later entry wins.
				var exportConfig = configs.FirstOrDefault(c => c.ConfigId == importConfig.ConfigId);
				if (exportConfig != null)
					exportConfig.Value = importConfig.Value;
			}

			try
			{
				// The rebuilt list is used only for validation; ImportData below receives the
				// import container itself. A validation failure returns its message without an
				// audit entry.
				_configValidator.ValidateConfig(configs);
			}
			catch (System.ComponentModel.DataAnnotations.ValidationException e)
			{
				response.Success = false;
				response.Message = e.Message;
				return response;
			}

			if (_dbHandler.ImportData(import))
			{
				response.Success = true;

				if (_auditLogger.ShouldAudit())
				{
					_auditLogger.AuditSuccess(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, functionality) { ExtraDetails = file.FileName });
				}

				//  CVE-0017-5-4 Config imported from a previous version might not have a unique id for the rooms
				var roomsConfig = _dbHandler.GetConfig((int)ConfigIds.Rooms).Result;
				// The rooms are read back from the database after the import, so the check covers
				// whatever was just stored.
				if (roomsConfig.HasValue)
				{
					var rooms = JsonConvert.DeserializeObject<List<RoomsViewModel>>(roomsConfig.Value!);
					if (rooms != null)
					{
						bool updated = false;
						foreach (var room in rooms)
						{
							if (string.IsNullOrEmpty(room.UniqueId))
							{
								// Only rooms with an empty id get a new GUID; existing ids are
								// kept, and the rooms are written back only if at least one
								// changed.
								room.UniqueId = Guid.NewGuid().ToString();
								updated = true;
							}
						}
						if (updated)
						{
							var updatedRoomsConfig = JsonConvert.SerializeObject(rooms);
							await _dbHandler.UpdateConfigById((int)ConfigIds.Rooms, updatedRoomsConfig);
						}
					}
				}
			}
			else
			{
				// When ImportData returns false, Success stays false from the initial response
				// object.
				var errorMessage = "Import failed to import into database";
				_auditLogger.AuditFailure(new AuditDetails(codeLocation, HttpContext, User?.Identity?.Name, functionality) { Error = errorMessage });
				response.Message = errorMessage;
			}
			return response;
		}
	}
}
