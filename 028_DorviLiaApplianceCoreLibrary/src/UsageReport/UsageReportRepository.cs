/*
 * Stores usage values in telvaro.usagereport and reads back the rows that are ready to send.
 * WriteBatch bulk-copies tracker values into a session temp table and merges them into the main
 * table. GetUsageReportsToSend returns rows from earlier UTC days, and DeleteUsageReports removes
 * them after sending but keeps last-used timestamp rows. Each method takes its own connection from
 * the factory.
 */
namespace DorviLia.Appliance.Core.Library.UsageReport;

using Dapper;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using System.Data;

public class UsageReportRepository
{
    private IDbConnectionFactory _dbConnectionFactory;

    public UsageReportRepository(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Only rows created before today's UTC date are returned, so today's rows keep accumulating: a
    /// row created at 23:50 UTC yesterday is selected, one created at 00:10 UTC today is not.
    /// </summary>
    public List<UsageReportRow> GetUsageReportsToSend()
    {
        using IDbConnection connection = _dbConnectionFactory.GetDbConnection();
        var sql =
            @"SELECT * FROM telvaro.usagereport
        WHERE (created AT TIME ZONE 'UTC')::date < (now() AT TIME ZONE 'UTC')::date";

        return connection.Query<UsageReportRow>(sql).ToList();
    }

    public void DeleteUsageReports(List<UsageReportRow> usageReports)
    {
        using IDbConnection connection = _dbConnectionFactory.GetDbConnection();
        var sql = "DELETE FROM telvaro.usagereport WHERE id = ANY(@ids)";
        // Last-used timestamp rows are kept so their single per-key row stays in place for later
        // upserts. An empty or all-timestamp list yields an empty array, which deletes nothing.
        var ids = usageReports.Where(x => x.ValueType != "lastusedtimestamp").Select(x => x.Id);
        connection.Execute(sql, new { ids = ids.ToArray() });
    }

    public void WriteBatch(List<UsageTracker.UsageTrackerValue> values)
    {
        // The projection is lazy, so ToRow runs inside the copy loop and an unknown value type
        // throws during the import.
        var rows = values.Select(ToRow);

        using var connection = _dbConnectionFactory.GetDbConnection().GetNpgsqlConnection();
        // Opened explicitly so the temp table, the COPY and the final inserts share one session,
        // where the temp table is visible.
        connection.Open();
        connection.Execute(
            @"CREATE TEMP TABLE temp_usagereport (key TEXT NOT NULL, value TEXT, valuetype TEXT NOT NULL, modified TIMESTAMPTZ NOT NULL)");

        using (var writer = connection.BeginBinaryImport(
                   @"COPY temp_usagereport
(key, value, valuetype, modified)
FROM STDIN (FORMAT BINARY)"))
        {
            foreach (var row in rows)
            {
                writer.StartRow();
                writer.Write(row.Key, NpgsqlTypes.NpgsqlDbType.Text);
                writer.Write(row.Value, NpgsqlTypes.NpgsqlDbType.Text);
                writer.Write(row.ValueType, NpgsqlTypes.NpgsqlDbType.Text);
                writer.Write(row.Timestamp ?? DateTime.UtcNow, NpgsqlTypes.NpgsqlDbType.TimestampTz);
            }

            // Complete commits the copied rows; disposing the writer without it would cancel the
            // import.
            writer.Complete();
        }

        // The first insert keeps one row per key per UTC day: a 24hcounter adds stored and
        // incoming numbers, so '5' plus '3' becomes '8', while other types take the new value. The
        // second insert keeps one row per key for last-used timestamps across days and only moves
        // its modified time.
        connection.Execute(
            """
            INSERT INTO telvaro.usagereport(key, value, valuetype, created, modified)
            SELECT key, value, valuetype, now(), modified
            FROM temp_usagereport
            WHERE valuetype <> 'lastusedtimestamp'
            ON CONFLICT(key, ((created AT TIME ZONE 'UTC')::date))
            DO UPDATE
            SET value = CASE
              WHEN EXCLUDED.valuetype = '24hcounter'
              THEN (usagereport.value::int + EXCLUDED.value::int)::text
              ELSE EXCLUDED.value
            END,
            modified = now();

            INSERT INTO telvaro.usagereport(key, value, valuetype, created, modified)
            SELECT key, value, valuetype, now(), modified
            FROM temp_usagereport
            WHERE valuetype = 'lastusedtimestamp'
            ON CONFLICT(key) WHERE valuetype = 'lastusedtimestamp'
            DO UPDATE
            SET modified = EXCLUDED.modified;
            """);
    }

    private sealed record UsageWriteRow(string Key, string? Value, string ValueType, DateTime? Timestamp = null);

    private static UsageWriteRow ToRow(UsageTracker.UsageTrackerValue value) => value switch
    {
        UsageTracker.UsageTracker24hCounter counter => new UsageWriteRow(counter.Key, counter.Value.ToString(), "24hcounter"),
        UsageTracker.UsageTrackerInteger integer => new UsageWriteRow(integer.Key, integer.Value.ToString(), "integer"),
        UsageTracker.UsageTrackerBoolean boolean => new UsageWriteRow(boolean.Key, boolean.Value.ToString().ToLower(), "boolean"),
        UsageTracker.UsageTrackerString str => new UsageWriteRow(str.Key, str.Value, "string"),
        UsageTracker.UsageTrackerTimestamp lastUsed => new UsageWriteRow(lastUsed.Key, Value: null, "lastusedtimestamp", lastUsed.Timestamp),
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };
}

public class UsageReportRow
{
    public long Id { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
    public string ValueType { get; set; }
    public DateTime Created { get; set; }
    public DateTime Modified { get; set; }
}
