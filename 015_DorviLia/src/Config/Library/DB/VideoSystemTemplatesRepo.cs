/*
 * Reads, upserts and deletes video system template records in the synergyconfig.vstemplates table
 * with Dapper, mapping rows to DeviceProfile objects. Each public method hands its database work,
 * together with the connection factory, to transaction.Execute, so a caller may pass a transaction
 * or leave it null. Loading an empty table adds a default template and saves it before returning,
 * so a read can also write. Load and save failures are logged and swallowed, with GetTemplates
 * then returning an empty list, while delete failures are logged and rethrown.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Config.Library.Models.V2;
using Dapper;
using System.Data;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Config.Library.DB
{
	/// <summary>
	/// Database repository for video system templates
	/// </summary>
	public class VideoSystemTemplatesRepo : IVideoSystemTemplatesRepo
	{
		private readonly IDbConnectionFactory _dbConnectionFactory;
		private readonly ILogger<VideoSystemTemplatesRepo> _logger;

		public VideoSystemTemplatesRepo(IDbConnectionFactory dbConnectionFactory, ILogger<VideoSystemTemplatesRepo> logger)
		{
			_dbConnectionFactory = dbConnectionFactory;
			_logger = logger;
		}

		/// <summary>
		/// Acts only on an empty list: it adds one default template to the caller's list in place
		/// and persists it, so the returned list then holds exactly that template.
		/// </summary>
		private async Task EnsureDefaultTemplate(List<DeviceProfile> templates)
		{
			if (!templates.Any())
			{
				templates.Add(DeviceProfile.CreateDefaultTemplate());
				await SaveTemplates(templates);
			}
		}

		public async Task<List<DeviceProfile>> GetTemplates(IDbTransaction? transaction = null)
		{
			try
			{
				return await transaction.Execute(_dbConnectionFactory, async db =>
				{
					var sql = @"SELECT id, name, defaulttemplate, createdat, lastupdated, joinbyidmacro, connectcontrolmacro, gomacro, lobbyautoadmit, connectivitypreference, screensetup FROM synergyconfig.vstemplates";
					// Rows come back dynamic, so the casts below rely on column types:
					// connectivitypreference must read as int[], each element becoming a
					// ConnectivityType in the same order, and screensetup must convert to
					// DualScreenOptions.
					var rows = await db.QueryAsync(sql);
					var templates = rows.Select(row => new DeviceProfile
					{
						Id = row.id,
						Name = row.name,
						DefaultTemplate = row.defaulttemplate,
						CreatedAt = row.createdat,
						UpdatedAt = row.lastupdated,
						JoinByIdMacro = row.joinbyidmacro,
						ConnectControlMacro = row.connectcontrolmacro,
						GoMacro = row.gomacro,
						LobbyAutoAdmit = row.lobbyautoadmit,
						ConnectivityPreferences = ((int[])row.connectivitypreference).Select(i => (Appliance.Core.Library.Config.Models.VideoSystem.ConnectivityType)i).ToList(),
						ScreenSetup = (Appliance.Core.Library.Config.Models.DualScreenOptions)row.screensetup
					}).ToList();

					// Username and password are not selected, so loaded profiles keep whatever
					// values DeviceProfile gives them by default.
					await EnsureDefaultTemplate(templates);
					return templates;
				});
			}
			catch (Exception ex)
			{
				_logger.JalviviaError("Failed to load video system templates from Database, {exception}", new object[] { ex.Message });
			}
			// Reached only after a caught exception, because the success path returns from inside
			// the try block.
			return new List<DeviceProfile>();
		}

		public async Task SaveTemplate(DeviceProfile deviceProfile, IDbTransaction? transaction = null)
		{
			try
			{
				await transaction.Execute(_dbConnectionFactory, async db =>
				{
					// Enum values are stored as plain integers, the inverse of the int[] cast used
					// when loading.
					var connPrefs = deviceProfile.ConnectivityPreferences.Select(e => (int)e).ToList();
					// Upsert keyed on id: a new id inserts a row, while an existing id overwrites
					// every listed column with the incoming values. Both timestamps come from the
					// database clock in UTC rather than from the profile.
					var sql = @"INSERT INTO synergyconfig.vstemplates (id, name, defaulttemplate, createdat, lastupdated, joinbyidmacro, connectcontrolmacro, gomacro, lobbyautoadmit, username, password, connectivitypreference, screensetup)
            VALUES(@id, @name, @defaulttemplate, now() at time zone 'utc', now() at time zone 'utc', @joinbyidmacro, @connectcontrolmacro, @gomacro, @lobbyautoadmit, @username, @password, @connectivitypreference, @screensetup)
            ON CONFLICT (id) DO UPDATE SET name=EXCLUDED.name, defaulttemplate=EXCLUDED.defaulttemplate, createdat=EXCLUDED.createdat, lastupdated=EXCLUDED.lastupdated, joinbyidmacro=EXCLUDED.joinbyidmacro, connectcontrolmacro=EXCLUDED.connectcontrolmacro, gomacro=EXCLUDED.gomacro, lobbyautoadmit=EXCLUDED.lobbyautoadmit, username=EXCLUDED.username, password=EXCLUDED.password, connectivitypreference=EXCLUDED.connectivitypreference, screensetup=EXCLUDED.screensetup ;";

					await db.ExecuteAsync(sql, new
					{
						id = deviceProfile.Id,
						name = deviceProfile.Name,
						defaulttemplate = deviceProfile.DefaultTemplate,
						joinbyidmacro = deviceProfile.JoinByIdMacro,
						connectcontrolmacro = deviceProfile.ConnectControlMacro,
						gomacro = deviceProfile.GoMacro,
						lobbyautoadmit = deviceProfile.LobbyAutoAdmit,
						username = deviceProfile.Username,
						password = deviceProfile.Password,
						connectivitypreference = connPrefs,
						screensetup = deviceProfile.ScreenSetup
					});
				});
			}
			catch (Exception ex)
			{
				// The exception is swallowed, so SaveTemplates moves on to the next template after
				// a failed one.
				_logger.JalviviaError("Failed to save video system templates from Database, {exception}", new object[] { ex.Message });
			}
		}

		public async Task DeleteTemplate(string templateId, IDbTransaction? transaction = null)
		{
			try
			{
				await transaction.Execute(_dbConnectionFactory, async db =>
				{
					var sql = @"DELETE FROM synergyconfig.vstemplates WHERE id = @id";
					await db.ExecuteAsync(sql, new { id = templateId });
				});
			}
			catch (Exception ex)
			{
				_logger.JalviviaError("Failed to delete video system template from Database, {exception}", new object[] { ex.Message });
				// Unlike load and save, the failure is rethrown, so callers learn the delete did
				// not happen.
				throw;
			}
		}

		/// <summary>
		/// Saves the templates one at a time in list order, each as its own upsert; an empty list
		/// does nothing.
		/// </summary>
		public async Task SaveTemplates(List<DeviceProfile> templates, IDbTransaction? transaction = null)
		{
			foreach (var template in templates)
			{
				await SaveTemplate(template, transaction);
			}
		}
	}
}
