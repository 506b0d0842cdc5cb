/*
 * Describes the cdrs table in the synergycallrecords schema for BulkInserter: a Bigint key named
 * id and thirteen typed columns.
 */
using NpgsqlTypes;

namespace DorviLia.Appliance.Core.Library.Database
{
    public class CallRecordsDatabase
    {
        /// <summary>
        /// Builds a new TableDefinition on every read, so each caller gets its own instance. The
        /// column names must equal the dictionary keys AddCDRs produces, because
        /// CheckFieldsToUpsert compares them case-sensitively.
        /// </summary>
        public static TableDefinition GetCDRsTableDefinition
        {
            get
            {
                // The key column is written only when rows supply an 'id' value; otherwise
                // BulkInserter leaves it out of the insert.
                var keyDefinition = new Dictionary<string, NpgsqlDbType>()
                    {
                        { "id", NpgsqlDbType.Bigint }
                    };

                // StartTime and EndTime, the two TimestampTz columns, are the ones BulkInserter
                // switches to UTC DateTimeMode before inserting.
                var columns = new List<TableDefinition.ColumnDefinition>(13)
                {
                    new TableDefinition.ColumnDefinition() { ColumnName = "DataSource", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "TenantId", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "StartTime", ColumnType = NpgsqlDbType.TimestampTz },
                    new TableDefinition.ColumnDefinition() { ColumnName = "EndTime", ColumnType = NpgsqlDbType.TimestampTz },
                    new TableDefinition.ColumnDefinition() { ColumnName = "CallId", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "ToUri", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "FromUri", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "StopReason", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "ServerName", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "MeetingType", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "SipSessionId", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "GatewaycallActivityId", ColumnType = NpgsqlDbType.Text },
                    new TableDefinition.ColumnDefinition() { ColumnName = "DualScreen", ColumnType = NpgsqlDbType.Boolean }
                };

                return new TableDefinition()
                {
                    SchemaName = "synergycallrecords",
                    TableName = "cdrs",
                    KeyDefinition = keyDefinition,
                    Columns = columns
                };
            }
        }
    }
}
