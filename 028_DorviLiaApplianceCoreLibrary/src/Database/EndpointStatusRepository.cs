/*
 * Stores and reads per-video-system status values in synergyjoin.endpointstatusvalues, one row per
 * video system id and status name. Each method takes its own connection from the injected factory
 * and disposes it when done. Writes are upserts on the (videosystemid, statusname) pair, and a
 * null or empty value removes the status. The batch update deletes empty rows after writing, while
 * the single-value methods issue a DELETE instead of the upsert.
 */
using System.Data;
using Dapper;
using Npgsql;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.Core;

namespace DorviLia.Appliance.Core.Library.Database;

public class EndpointStatusRepository : IEndpointStatusRepository
{
    private IDbConnectionFactory _dbConnectionFactory { get; }

    public EndpointStatusRepository(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    public string GetStatusValue(string videoSystemId, string statusname)
    {
        using var conn = _dbConnectionFactory.GetDbConnection();
        // Returns null when the video system has no row for that status name.
        return conn.QueryFirstOrDefault<string>
        (
            "select statusvalue from synergyjoin.endpointstatusvalues WHERE videosystemid = @videoSystemId AND statusname = @statusname"
            , param: new { videoSystemId, statusname }
        );
    }

    public List<EndpointStatusRow> GetAllStatusValues()
    {
        using var conn = _dbConnectionFactory.GetDbConnection();
        return conn.Query<EndpointStatusRow>
        (
            "select videosystemid, statusname, statusvalue, dateupdated from synergyjoin.endpointstatusvalues"
        ).ToList();
    }

    public List<EndpointStatusRow> GetStatusValues(string videoSystemId)
    {
        using var conn = _dbConnectionFactory.GetDbConnection();
        // Unlike the other list queries, this one does not select dateupdated, so that property is
        // not filled from the database.
        return conn.Query<EndpointStatusRow>
        (
            "select videosystemid, statusname, statusvalue from synergyjoin.endpointstatusvalues WHERE videosystemid = @videoSystemId"
            , param: new { videoSystemId }
        ).ToList();
    }

    public List<EndpointStatusRow> GetAllStatusValues(string statusName, DateTime dateupdated)
    {
        using var conn = _dbConnectionFactory.GetDbConnection();
        // Returns rows for one status name, updated at or after the given time, across all video
        // systems.
        return conn.Query<EndpointStatusRow>
        (
            "select videosystemid, statusname, statusvalue, dateupdated from synergyjoin.endpointstatusvalues WHERE statusname = @statusName and dateupdated >= @dateupdated"
            , param: new { statusName, dateupdated }
        ).ToList();
    }

    public void UpdateStatusValues(string videoSystemId, Dictionary<string, string> statusValues)
    {
        using (NpgsqlConnection connection = _dbConnectionFactory.GetDbConnection().GetNpgsqlConnection())
        {
            using (var dataSet = new DataSet())
            {
                // This select only gives the DataSet the table's column layout. Every row added
                // below is in the Added state, so only those rows go to the database.
                using (var adapter = new NpgsqlDataAdapter("select * from synergyjoin.endpointstatusvalues where videosystemid = ''", connection))
                {
                    // Because of ON CONFLICT, each added row becomes an upsert: a new status is
                    // inserted, and an existing one gets its value and timestamp replaced.
                    adapter.InsertCommand = new NpgsqlCommand("insert into synergyjoin.endpointstatusvalues(videosystemid, statusname, statusvalue, dateupdated)\n                                  values (:videosystemid, :statusname, :statusvalue, now())\n                                  ON CONFLICT (videosystemid, statusname)\n                                  DO UPDATE SET statusvalue = excluded.statusvalue, dateupdated = now()", connection);
                    //Add Insert Command Parameter
                    //do this as you need to check if command is already in adapter field
                    adapter.InsertCommand.Parameters.Add(new NpgsqlParameter("videosystemid", NpgsqlTypes.NpgsqlDbType.Text));
                    adapter.InsertCommand.Parameters.Add(new NpgsqlParameter("statusname", NpgsqlTypes.NpgsqlDbType.Text));
                    adapter.InsertCommand.Parameters.Add(new NpgsqlParameter("statusvalue", NpgsqlTypes.NpgsqlDbType.Text));
                    //NOTE: no need to define "UpdateCommand" etc - the ado framework will generate these automagically

                    //Define Source Columns for link to each command parameter
                    adapter.InsertCommand.Parameters[0].Direction = ParameterDirection.Input;
                    adapter.InsertCommand.Parameters[1].Direction = ParameterDirection.Input;
                    adapter.InsertCommand.Parameters[2].Direction = ParameterDirection.Input;
                    // SourceColumn ties each parameter to the DataRow column of the same name,
                    // which is how adapter.Update fills the insert for each row.
                    adapter.InsertCommand.Parameters[0].SourceColumn = "videosystemid";
                    adapter.InsertCommand.Parameters[1].SourceColumn = "statusname";
                    adapter.InsertCommand.Parameters[2].SourceColumn = "statusvalue";


                    // Retreive Data into DataSet
                    adapter.Fill(dataSet);

                    // open table
                    DataTable dataTable = dataSet.Tables[0];

                    // add rows to dataset
                    foreach (var item in statusValues)
                    {
                        var dataRow = dataTable.NewRow();
                        dataRow["videosystemid"] = videoSystemId;
                        dataRow["statusname"] = item.Key;
                        // A null value is stored as an empty string, so the cleanup after the
                        // update removes it.
                        dataRow["statusvalue"] = item.Value ?? string.Empty;
                        dataTable.Rows.Add(dataRow);
                    }

                    // Holds only the rows added in the loop.
                    DataSet changes = dataSet.GetChanges();

                    //Update of database of new state
                    adapter.Update(changes);

                    // merge changes into main data set
                    dataSet.Merge(changes);
                    // After the upsert, rows with zero-length values for this video system are
                    // deleted. For example, {"a":"1","b":""} leaves a=1 and no row for b.
                    dataSet.AcceptChanges();
                    
                    //Cleanup of any empty database records
                    connection.Execute(
                        "DELETE FROM synergyjoin.endpointstatusvalues WHERE videosystemid = @videoSystemId\n                         AND length(statusvalue) = 0"
                        , param: new { videoSystemId });
                }
            }
        }
    }

    public void RemoveStatusValue(string videoSystemId, string statusname)
    {
        using var conn = _dbConnectionFactory.GetDbConnection();
        conn.Execute
        (
            "DELETE FROM synergyjoin.endpointstatusvalues WHERE videosystemid = @videoSystemId\n                         AND statusname = @statusname"
            , param: new { videoSystemId, statusname });
    }

    /// <summary>
    /// A null or empty value selects the DELETE; anything else selects the upsert. The upsert
    /// stamps now() at time zone 'utc', while UpdateStatusValues stores plain now().
    /// </summary>
    private string GetAddOrRemoveScript(string statusvalue)
    {
        if (string.IsNullOrEmpty(statusvalue))
        {
            return "DELETE FROM synergyjoin.endpointstatusvalues WHERE videosystemid = @videoSystemId AND statusname = @statusname";
        }

        return
            """
                INSERT INTO synergyjoin.endpointstatusvalues
                (
                    videosystemid,
                    statusname,
                    statusvalue,
                    dateupdated
                )
                VALUES(@videosystemid, @statusname, @statusvalue, now() at time zone 'utc')

                ON CONFLICT (videosystemid, statusname)
                DO UPDATE SET statusvalue = excluded.statusvalue, dateupdated = now() at time zone 'utc'
                """;
    }
    
    public void AddOrRemoveStatusValue(string videoSystemId, string statusname, string statusvalue)
    {
        using var conn = _dbConnectionFactory.GetDbConnection();
        var q = GetAddOrRemoveScript(statusvalue);

        // The DELETE ignores statusvalue, and a null value is sent as an empty string.
        conn.Execute(q, param: new { videoSystemId, statusname, statusvalue = statusvalue ?? string.Empty });
    }
    
    public async Task AddOrRemoveStatusValueAsync(string videoSystemId, string statusname, string statusvalue)
    {
        using var conn = _dbConnectionFactory.GetDbConnection();
        var q = GetAddOrRemoveScript(statusvalue);

        // Same query choice as the synchronous version, with the command awaited; the connection
        // is disposed when the method completes.
        await conn.ExecuteAsync(q, param: new { videoSystemId, statusname, statusvalue = statusvalue ?? string.Empty })
            ;
    }
}
