/*
 * Describes the synergyevents.raw table for the shared TableDefinition type: a bigint rawid key
 * and text data columns, with added as a timestamp with time zone.
 */
using NpgsqlTypes;
using DorviLia.Appliance.Core.Library.Database;
using System.Collections.Generic;

namespace DorviLia.lorravo.Database;

public class RandyTableDefinitions
{
    /// <summary>
    /// Builds a new definition on every get, so a caller that changes its key map or column list
    /// does not affect other callers.
    /// </summary>
    public static TableDefinition RawTable
    {
        get
        {
            Dictionary<string, NpgsqlDbType> keyDefinition = new Dictionary<string, NpgsqlDbType>
            {
                {"rawid", NpgsqlDbType.Bigint}
            };
            // DBoperations copies rawdata, eventkind, providerkind, source, added, providedid,
            // eventsubtype and additionaldata from raw into ready. Its query filters on eventkind,
            // providerkind and nextstep, among other columns.
            List<TableDefinition.ColumnDefinition> dataColumns = new List<TableDefinition.ColumnDefinition>
            {
                new TableDefinition.ColumnDefinition { ColumnName = "rawdata", ColumnType = NpgsqlDbType.Text }, // rawdatafieldname
                new TableDefinition.ColumnDefinition { ColumnName = "eventkind", ColumnType = NpgsqlDbType.Text }, //eventkindfieldname
                new TableDefinition.ColumnDefinition { ColumnName = "step", ColumnType = NpgsqlDbType.Text }, //stepfieldname
                new TableDefinition.ColumnDefinition { ColumnName = "nextstep", ColumnType = NpgsqlDbType.Text }, //nextstepfieldname
                new TableDefinition.ColumnDefinition { ColumnName = "providerkind", ColumnType = NpgsqlDbType.Text }, //providerkindfieldname
                new TableDefinition.ColumnDefinition { ColumnName = "source", ColumnType = NpgsqlDbType.Text }, // sourcefieldname
                new TableDefinition.ColumnDefinition { ColumnName = "hash", ColumnType = NpgsqlDbType.Text }, // hashfieldname
                new TableDefinition.ColumnDefinition { ColumnName = "added", ColumnType = NpgsqlDbType.TimestampTz }, // addedfieldname
                new TableDefinition.ColumnDefinition { ColumnName = "providedid", ColumnType = NpgsqlDbType.Text }, // providedidfieldname
                new TableDefinition.ColumnDefinition { ColumnName = "eventsubtype", ColumnType = NpgsqlDbType.Text }, // eventsubtype
                new TableDefinition.ColumnDefinition { ColumnName = "additionaldata", ColumnType = NpgsqlDbType.Text }, // additionaldata
            };

            // The schema and table names are also written out in the SQL of DBoperations, so a
            // rename here has to be matched there.
            return new TableDefinition
            {
                SchemaName = "synergyevents",
                TableName = "raw",
                KeyDefinition = keyDefinition,
                Columns = dataColumns
            };
        }
    }
}
