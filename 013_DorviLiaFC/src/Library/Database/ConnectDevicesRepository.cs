/*
 * Reads and synchronises rows of synergyconnect.devices with Dapper over Npgsql.
 * GetTenantIdBySipUri maps a SIP URI to its tenant. UpsertForTenant makes the table match one
 * tenant's device list inside a single transaction. It checks every device first, bulk-copies the
 * rows into a temp table, and upserts them keyed on suitevideosystemid. It then deletes that
 * tenant's rows whose system id was not in the list. The returned count adds the upserted rows to
 * the deleted rows.
 */
using Dapper;
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using System.Data;

namespace DorviLia.FC.Library.Database
{
    public class ConnectDevicesRepository : IConnectDevicesRepository
    {
		private readonly IDbConnectionFactory _dbConnectionFactory;
	
		public ConnectDevicesRepository(IDbConnectionFactory dbConnectionFactory)
		{
			_dbConnectionFactory = dbConnectionFactory;
		}

		public async Task<string?> GetTenantIdBySipUri(string sipUri)
		{
			// Blank or null input returns null before any connection is opened.
			if (string.IsNullOrWhiteSpace(sipUri))
				return null;
			using var db = _dbConnectionFactory.GetDbConnection();

			const string sql = """
			SELECT tenantid
			FROM synergyconnect.devices
			WHERE sipuri = @sipUri
			LIMIT 1;
			""";

			// When no row matches, QuerySingleOrDefault yields null. LIMIT 1 means that if several
			// devices share the URI, the tenant of just one of them is returned.
			return await db.QuerySingleOrDefaultAsync<string>(sql, new { sipUri });
		}

		public async Task<int> UpsertForTenant(string tenantId, List<ConnectDevice> connectDevices)
		{
			// On a suitevideosystemid conflict, the existing row is updated only when it already
			// belongs to this tenant. A conflicting row owned by another tenant stays unchanged
			// and is not counted. Updated rows get modifiedat = now(), while newly inserted rows
			// keep the timestamp written during the copy.
			const string upsertSql = """
				INSERT INTO synergyconnect.devices (id, tenantid, sipuri, lobbyautoadmit, suitevideosystemid, modifiedat)
				SELECT id, tenantid, sipuri, lobbyautoadmit, suitevideosystemid, modifiedat
				FROM temp_devices
				ON CONFLICT (suitevideosystemid) DO UPDATE
				SET id = EXCLUDED.id,
				    sipuri = EXCLUDED.sipuri,
				    lobbyautoadmit = EXCLUDED.lobbyautoadmit,
				    modifiedat = now()
				WHERE devices.tenantid = @TenantId;
				""";

			const string copySql = """
				COPY temp_devices
				(id, tenantid, sipuri, lobbyautoadmit, suitevideosystemid, modifiedat)
				FROM STDIN (FORMAT BINARY)
				""";

			if (string.IsNullOrWhiteSpace(tenantId))
				throw new ArgumentNullException(nameof(tenantId));
			ArgumentNullException.ThrowIfNull(connectDevices);

			// ToList forces every check to run before a connection opens, so one invalid device
			// throws with nothing written.
			var rows = connectDevices
				.Select(device =>
				{
					ArgumentNullException.ThrowIfNull(device);

					if (string.IsNullOrWhiteSpace(device.Id))
						throw new ArgumentNullException(nameof(device.Id));

					if (string.IsNullOrWhiteSpace(device.SuiteVideoSystemId))
						throw new ArgumentNullException(nameof(device.SuiteVideoSystemId));

					return (
						TenantId: tenantId,
						Id: device.Id,
						SipUri: device.SipUri,
						LobbyAutoAdmit: device.LobbyAutoAdmit,
						DeviceId: device.SuiteVideoSystemId
					);
				})
				.ToList();

			using var db = _dbConnectionFactory.GetDbConnection().GetNpgsqlConnection();

			db.Open();

			using var transaction = db.BeginTransaction();

			int affectedRows = 0;

			// With an empty list the temp table and upsert are skipped, but the delete still runs
			// with an empty array. NOT (x = ANY('{}')) is true, so every row of the tenant is
			// removed.
			if (rows.Count > 0)
			{
				db.Execute(
					"""
					CREATE TEMP TABLE temp_devices
					(LIKE synergyconnect.devices INCLUDING ALL)
					"""
				);

				// Values are written in the same order as the column list in copySql. Each row's
				// modifiedat is taken from UtcNow at the moment it is written.
				using (var writer = db.BeginBinaryImport(copySql))
				{
					foreach (var row in rows)
					{
						writer.StartRow();
						writer.Write(row.Id, NpgsqlTypes.NpgsqlDbType.Text);
						writer.Write(row.TenantId, NpgsqlTypes.NpgsqlDbType.Text);
						writer.Write(row.SipUri, NpgsqlTypes.NpgsqlDbType.Text);
						writer.Write(row.LobbyAutoAdmit, NpgsqlTypes.NpgsqlDbType.Boolean);
						writer.Write(row.DeviceId, NpgsqlTypes.NpgsqlDbType.Text);
						writer.Write(DateTime.UtcNow, NpgsqlTypes.NpgsqlDbType.TimestampTz);
					}

					// Without Complete, disposing the importer cancels the copy and temp_devices
					// stays empty.
					writer.Complete();
				}

				affectedRows += await db.ExecuteAsync(
					upsertSql,
					new { TenantId = tenantId },
					transaction
				);
			}

			affectedRows += await DeleteMissingForTenant(
				tenantId,
				rows.Select(row => row.DeviceId).ToArray(),
				db,
				transaction
			);

			// An exception before this point disposes the transaction uncommitted, so the upsert
			// and the delete roll back together.
			transaction.Commit();

			return affectedRows;
		}

		private static async Task<int> DeleteMissingForTenant(
			string tenantId,
			string[] suiteVideoSystemIds,
			IDbConnection db,
			IDbTransaction transaction
		)
		{
			// Removes this tenant's rows whose suitevideosystemid is absent from the supplied
			// list.
			const string deleteMissingSql = """
				DELETE FROM synergyconnect.devices
				WHERE tenantid = @TenantId
				  AND NOT (suitevideosystemid = ANY(@SuiteVideoSystemIds));
				""";

			return await db.ExecuteAsync(
				deleteMissingSql,
				new
				{
					TenantId = tenantId,
					SuiteVideoSystemIds = suiteVideoSystemIds
				},
				transaction
			);
		}
	}
}
