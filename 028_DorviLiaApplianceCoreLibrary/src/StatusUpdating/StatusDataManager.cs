using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using System.Linq;
using Dapper;
using DorviLia.Appliance.Core.Library.ExtensionMethods;

namespace DorviLia.Appliance.Core.Library.StatusUpdating
{
  /// <summary>
  /// Reads and upserts rows of telvaro.status_data. A row is keyed by eventkey, eventtype and
  /// eventvalue, so each distinct value of a key keeps its own occurrence count and timestamps.
  /// </summary>
  public class StatusDataManager
  {
		private IDbConnectionFactory _dbConnectionFactory;
		private string _getLatestStatusDataSql = @"  SELECT eventkey, eventtype, eventvalue, eventmessage, firstoccurrence, lastoccurrence, occurrences
  FROM (
    SELECT eventkey, eventtype, eventvalue, eventmessage, firstoccurrence, lastoccurrence, occurrences,
      ROW_NUMBER() OVER (PARTITION BY eventkey, eventtype ORDER BY lastoccurrence DESC) AS rn
    FROM telvaro.status_data
      WHERE eventtype = @eventtype AND lastoccurrence > @time
  ) ranked
  WHERE rn = 1;";

		public StatusDataManager(IDbConnectionFactory dbConnectionFactory)
    {
      _dbConnectionFactory = dbConnectionFactory;
    }

    public List<StatusData> GetStatusData(string eventtype, DateTime time)
		{
			using (IDbConnection db = _dbConnectionFactory.GetDbConnection())
			{
				// Unlike the ranked queries, this returns every value row for each key, newest
				// first.
				return db.Query<StatusData>(@"SELECT eventkey, eventtype, eventvalue, eventmessage, firstoccurrence, lastoccurrence, occurrences FROM telvaro.status_data WHERE eventtype=@eventtype AND lastoccurrence > @time ORDER BY lastoccurrence DESC;"
				, new { eventtype = eventtype, time = time }
				).ToList();
			}
		}

		public List<StatusData> GetLatestStatusData(string eventtype, DateTime time)
		{
			using (IDbConnection db = _dbConnectionFactory.GetDbConnection())
			{
				return db.Query<StatusData>(_getLatestStatusDataSql
				, new { eventtype = eventtype, time = time }
				).ToList();
			}
		}

		public async Task<List<StatusData>> GetLatestStatusDataAsync(string eventtype, DateTime time)
		{
			using (IDbConnection db = _dbConnectionFactory.GetDbConnection())
			{
				return (await db.QueryAsync<StatusData>(_getLatestStatusDataSql
				, new { eventtype = eventtype, time = time }
				)).ToList();
			}
		}

		public List<StatusData> GetLatestStatusDataForMissingUpdates(string eventtype, DateTime cutoff)
		{
			// The cutoff is applied after ranking, so a key is returned only when its newest row
			// of any value is older than @cutoff. A key updated recently under another value is
			// not returned.
			string sql = @"SELECT eventkey, eventtype, eventvalue, eventmessage, firstoccurrence, lastoccurrence, occurrences
      FROM (
        SELECT eventkey, eventtype, eventvalue, eventmessage, firstoccurrence, lastoccurrence, occurrences,
          ROW_NUMBER() OVER (PARTITION BY eventkey, eventtype ORDER BY lastoccurrence DESC) AS rn
        FROM telvaro.status_data
        WHERE eventtype = @eventtype
      ) ranked
      WHERE rn = 1 AND lastoccurrence < @cutoff;";

			using (IDbConnection db = _dbConnectionFactory.GetDbConnection())
			{
				return db.Query<StatusData>(sql
				, new { eventtype = eventtype, cutoff = cutoff }).ToList();
			}
		}
		public void UpdateStatus(List<StatusData> statusData)
    {
      using (NpgsqlConnection conn = _dbConnectionFactory.GetDbConnection().GetNpgsqlConnection())
      { 
        DataSet data_set = new DataSet();
        
        // Fill uses this select to build the column layout that NewRow depends on below.
        NpgsqlDataAdapter da = new NpgsqlDataAdapter("select * from telvaro.status_data where eventkey = ''", conn);
        
        // Colon-prefixed parameters are filled from each added row through SourceColumn. On a
        // conflict on the three-column key, the row's count is bumped instead of a second row
        // being inserted.
        string sql_insert = @"INSERT INTO telvaro.status_data as sd
            (eventkey, eventtype, eventvalue, eventmessage, firstoccurrence, lastoccurrence, occurrences)
            VALUES
            (:eventkey, :eventtype, :eventvalue, :eventmessage, now(), now(), 1)
            ON CONFLICT (eventkey, eventtype, eventvalue)
            DO UPDATE SET lastoccurrence = now(), eventmessage = excluded.eventmessage, occurrences = sd.occurrences + 1;";
        
        da.InsertCommand = new NpgsqlCommand(sql_insert, conn);
        da.InsertCommand.Parameters.Add(new NpgsqlParameter("eventkey", NpgsqlDbType.Varchar));
        da.InsertCommand.Parameters.Add(new NpgsqlParameter("eventtype", NpgsqlDbType.Varchar));
        da.InsertCommand.Parameters.Add(new NpgsqlParameter("eventvalue", NpgsqlDbType.Varchar));
        da.InsertCommand.Parameters.Add(new NpgsqlParameter("eventmessage", NpgsqlDbType.Varchar));

        da.InsertCommand.Parameters[0].Direction = ParameterDirection.Input;
        da.InsertCommand.Parameters[1].Direction = ParameterDirection.Input;
        da.InsertCommand.Parameters[2].Direction = ParameterDirection.Input;
        da.InsertCommand.Parameters[3].Direction = ParameterDirection.Input;

        da.InsertCommand.Parameters[0].SourceColumn = "eventkey";
        da.InsertCommand.Parameters[1].SourceColumn = "eventtype";
        da.InsertCommand.Parameters[2].SourceColumn = "eventvalue";
        da.InsertCommand.Parameters[3].SourceColumn = "eventmessage";

        // Fill must run before the loop so that Tables[0] exists with the status_data columns.
        da.Fill(data_set);

        DataTable data_table = data_set.Tables[0];

        foreach (StatusData sd in statusData)
        {
          DataRow row = data_table.NewRow();
          row["eventkey"] = sd.EventKey;
          row["eventtype"] = sd.EventType;
          row["eventvalue"] = sd.EventValue;
          row["eventmessage"] = sd.EventMessage;
          data_table.Rows.Add(row);
        }
        
        

        //Ideally, I could just use the row insert above. However, we had trouble getting 
        //upserts to work within the npgsql world... so now we just split apart the new rows,
        //use npgsql to do the insert, and then use datarow.Merge to merge the data back
        //into the dataset. 

        //After this we need to accept the changes or else as we call 
        //  da.Fill(data_set) again, we will have doubled rows since they will 
        //  be marked and added to the changeset and Fill appends as opposed
        //  to replacing.

        DataSet changes = data_set.GetChanges();

        // Update runs InsertCommand once for every row in the Added state.
        da.Update(changes); //this does the insert via insert statement above
        
        data_set.Merge(changes); //This copies the results of the insert back into our original dateset.

        data_set.AcceptChanges(); //this allows us to wipe out the changeset (that's what GetChanges() does) since we have it merged back into our original data_set
      }
    }

		/// <summary>
		/// Upserts a single row. For boolean-valued events it also resets the count kept for the
		/// key's other value.
		/// </summary>
		public void UpdateStatus(StatusData statusData)
		{
			using (IDbConnection db = _dbConnectionFactory.GetDbConnection())
			{
				db.Execute(
					BuildUpsertSql(statusData),
					BuildUpsertParams(statusData)
				);
			}
		}

		public async Task UpdateStatusAsync(StatusData statusData)
		{
			using (IDbConnection db = _dbConnectionFactory.GetDbConnection())
			{
				await db.ExecuteAsync(
					BuildUpsertSql(statusData),
					BuildUpsertParams(statusData)
				);
			}
		}
		private string BuildUpsertSql(StatusData statusData)
    {
			string sql = @"INSERT INTO telvaro.status_data as sd
(eventkey, eventtype, eventvalue, eventmessage, firstoccurrence, lastoccurrence, occurrences)
VALUES
(@eventkey, @eventtype, @eventvalue, @eventmessage, now(), now(), 1)
ON CONFLICT (eventkey, eventtype, eventvalue)
DO UPDATE SET lastoccurrence = now(), eventmessage = excluded.eventmessage, occurrences = sd.occurrences + 1;";
			// When EventValue is "True" or "False" in any case, a second statement sets
			// occurrences to 0 on the key's rows with a different value. After "true", the "false"
			// count restarts. Both statements are sent in one command.
			if (statusData.EventValue.EqualsIgnoreCase(bool.TrueString) || statusData.EventValue.EqualsIgnoreCase(bool.FalseString))
			{
				sql += @"UPDATE telvaro.status_data
SET occurrences = 0
WHERE eventkey = @eventkey AND eventtype = @eventtype AND eventvalue <> @eventvalue";
			}
			return sql;
    }
		private object BuildUpsertParams(StatusData statusData)
    {
			return new { eventkey = statusData.EventKey, eventtype = statusData.EventType, eventvalue = statusData.EventValue, eventmessage = statusData.EventMessage };
    }
  }
}
