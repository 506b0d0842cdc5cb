/*
 * Writes lists of column-name-to-value dictionaries into a PostgreSQL table described by a
 * TableDefinition. Both write paths build the same column list: the definition's ordinary columns
 * plus only those key columns that some row actually supplies. CheckFieldsToUpsert then rejects
 * the batch if any row carries a name outside that list. The public BulkInsert goes through
 * BulkOperation, which reads an empty result set to get the table schema, fills a DataTable and
 * lets an NpgsqlDataAdapter run a parameterised INSERT ... ON CONFLICT DO NOTHING for each row.
 * BulkOperationInsertOnlyNewRows streams the rows with a binary COPY instead.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System.Data;

namespace DorviLia.Appliance.Core.Library.Database
{
    public class BulkInserter
    {
        /// <summary>
        /// Gathers the distinct names used across all rows and returns false at the first name that
        /// is not a key of tableColumns, logging it; an empty row list passes. The lookup uses the
        /// dictionary's own comparer, which for the dictionaries built below is case-sensitive, so
        /// a row key 'tenantid' fails against a column 'TenantId'.
        /// </summary>
        internal static bool CheckFieldsToUpsert(List<Dictionary<string, object>> rowsToUpsert, Dictionary<string, NpgsqlTypes.NpgsqlDbType> tableColumns,
            string tableName, ILogger logger)
        {
            var keysInDictionaries = rowsToUpsert.SelectMany(dict => dict.Keys).Distinct();
            foreach (var key in keysInDictionaries)
            {
                if (!tableColumns.ContainsKey(key))
                {
                    logger.JalviviaError(key + " is not a column in " + tableName);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// BulkOperation catches and logs its own exceptions, so a rejected or failed batch shows
        /// only in the log and does not throw here.
        /// </summary>
        public static void BulkInsert(IDbConnectionFactory dbConnectionFactory, List<Dictionary<string, object>> rowsToInsert, TableDefinition tableDefinition, ILogger logger)
        {
            BulkOperation(dbConnectionFactory, rowsToInsert, tableDefinition, logger);
        }
        /// <summary>
        /// Has no ON CONFLICT clause, so a row that breaks a unique constraint fails the whole
        /// COPY; an unknown column name throws here instead of returning false.
        /// </summary>
        private static void BulkOperationInsertOnlyNewRows(IDbConnectionFactory dbConnectionFactory, List<Dictionary<string, object>> rowsToUpsert,
            TableDefinition tableDefinition, ILogger logger)
        {
            // Only include key columns that exist in at least one row
            var keyDefinitions = tableDefinition.KeyDefinition
                .Where(kv => rowsToUpsert.Any(dict => dict.ContainsKey(kv.Key)))
                .Select(kv => new TableDefinition.ColumnDefinition()
                {
                    ColumnName = kv.Key,
                    ColumnType = kv.Value
                }).ToDictionary(kv => kv.ColumnName, kv => kv.ColumnType);

            // Combine the two lists

            var combinedColumnDefinitions = tableDefinition.Columns
                .Concat(keyDefinitions.Select(kv => new TableDefinition.ColumnDefinition() { ColumnName = kv.Key, ColumnType = kv.Value }))
                    .ToDictionary(column => column.ColumnName, column => column.ColumnType);

            if (!CheckFieldsToUpsert(rowsToUpsert, combinedColumnDefinitions, tableDefinition.TableName, logger))
            {
                throw new ArgumentException("Tabledefinition does not match rows to insert.");
            }

            // The as-cast yields null for any other connection type, and Open would then throw, so
            // the factory must return an NpgsqlConnection.
            using (Npgsql.NpgsqlConnection dbConn = dbConnectionFactory.GetDbConnection() as Npgsql.NpgsqlConnection)
            {
                dbConn.Open();
                // The header's column order is the dictionary's key order, and the row loop walks
                // the same dictionary, so each value lines up with its header column. Disposing
                // the importer without Complete cancels the COPY.
                using (var writer = dbConn.BeginBinaryImport(
                    $"COPY {tableDefinition.SchemaName}.{tableDefinition.TableName} ({string.Join(", ", combinedColumnDefinitions.Keys)}) FROM STDIN (FORMAT BINARY)"))
                {
                    foreach (var row in rowsToUpsert)
                    {
                        writer.StartRow();

                        foreach (var column in combinedColumnDefinitions)
                        {
                            // Each row writes exactly one field per column, a NULL where the row
                            // lacks the key, because a binary COPY row must carry the full field
                            // count.
                            if (row.TryGetValue(column.Key, out var value))
                            {
                                // Handle text specifically, passing as string
                                if (column.Value == NpgsqlTypes.NpgsqlDbType.Text && !(value is string))
                                {
                                    // A non-string value for a text column, e.g. the int 42, is
                                    // written as the string '42'.
                                    writer.Write(value?.ToString(), column.Value);
                                }
                                else
                                {
                                    writer.Write(value, column.Value);
                                }
                            }
                            else
                            {
                                writer.WriteNull();
                            }
                        }
                    }

                    // Finalize the bulk insert
                    writer.Complete();
                }
            }
        }
        /// <summary>
        /// DateTime values use the round-trip 'o' pattern, which keeps the fractional seconds and
        /// the Kind-based suffix; any other value uses ToString, and a null argument throws
        /// NullReferenceException.
        /// </summary>
        private static string getValue(object x)
        {
            if (x is DateTime)
            {
                return ((DateTime)x).ToString("o");
            }
            return x.ToString();
        }
        /// <summary>
        /// Returns true once Update has run for every row. It returns false when a row names an
        /// unknown column or when any step throws.
        /// </summary>
        private static bool BulkOperation(IDbConnectionFactory dbConnectionFactory, List<Dictionary<string, object>> rowsToUpsert, TableDefinition tableDefinition, ILogger logger)
        {
            try
            {
                // CDR rows never supply 'id', so this dictionary is empty for them and the key
                // column stays out of the INSERT, leaving its value to the column default.
                var keyDefinitions = tableDefinition.KeyDefinition
                    .Where(kv => rowsToUpsert.Any(dict => dict.ContainsKey(kv.Key)))
                    .Select(kv => new TableDefinition.ColumnDefinition()
                    {
                        ColumnName = kv.Key,
                        ColumnType = kv.Value
                    }).ToDictionary(kv => kv.ColumnName, kv => kv.ColumnType);

                // ToDictionary throws ArgumentException if a name is both a key and an ordinary
                // column; inside this try that becomes a logged false.
                var combinedColumnDefinitions = tableDefinition.Columns
                    .Concat(keyDefinitions.Select(kv => new TableDefinition.ColumnDefinition() { ColumnName = kv.Key, ColumnType = kv.Value }))
                    .ToDictionary(column => column.ColumnName, column => column.ColumnType);

                if (!CheckFieldsToUpsert(rowsToUpsert, combinedColumnDefinitions, tableDefinition.TableName, logger))
                {
                    return false;
                }

                // A non-Npgsql connection makes this cast throw InvalidCastException. The
                // connection is not opened here; Fill and Update open a closed connection
                // themselves and close it again.
                Npgsql.NpgsqlConnection dbConn = (Npgsql.NpgsqlConnection)dbConnectionFactory.GetDbConnection();

                using (var conn = dbConn)
                {
                    DataSet dataSet = new DataSet();

                    // Select * from table without any rows to get the schema for the data adapter
                    var selectString = $"select * from {tableDefinition.SchemaName}.{tableDefinition.TableName} where 1 = 2";

                    /// Perform an insert which uses parameter  values and is bound to 
                    /// the values from the in mem rows to upsert
                    var insertString = $"insert into {tableDefinition.SchemaName}.{tableDefinition.TableName}({string.Join(", ", combinedColumnDefinitions.Keys)}) " +
                                       $"values ({string.Join(", ", combinedColumnDefinitions.Keys.Select(c => "@" + c))}) ";

                    // We only want to insert data, and not delete or modify in case any data already
                    // exists which is different to the input data
                    insertString += "ON CONFLICT DO NOTHING";

                    /// Create the data adapter, using the select as the 
                    /// data adapter fill command
                    Npgsql.NpgsqlDataAdapter adapter = new Npgsql.NpgsqlDataAdapter(selectString, conn);
                    adapter.InsertCommand = new Npgsql.NpgsqlCommand(insertString, conn);

                    // A parameter is added for every key definition, not only the filtered ones,
                    // and for every ordinary column. SourceColumn ties each parameter to the
                    // DataTable column of that name, and Update reads each row's value from that
                    // column.
                    foreach (var column in tableDefinition.KeyDefinition)
                    {
                        adapter.InsertCommand.Parameters.Add(new Npgsql.NpgsqlParameter(column.Key, column.Value));
                        adapter.InsertCommand.Parameters[adapter.InsertCommand.Parameters.Count - 1].Direction = ParameterDirection.Input;
                        adapter.InsertCommand.Parameters[adapter.InsertCommand.Parameters.Count - 1].SourceColumn = column.Key;
                    }

                    foreach (var column in tableDefinition.Columns)
                    {
                        adapter.InsertCommand.Parameters.Add(new Npgsql.NpgsqlParameter(column.ColumnName, column.ColumnType));
                        adapter.InsertCommand.Parameters[adapter.InsertCommand.Parameters.Count - 1].Direction = ParameterDirection.Input;
                        adapter.InsertCommand.Parameters[adapter.InsertCommand.Parameters.Count - 1].SourceColumn = column.ColumnName;
                    }

                    // Fill the dataset with the schema
                    adapter.Fill(dataSet);

                    // Fill will add the table with name "Table", as we don't specify any table name
                    var datatable = dataSet.Tables[0];

                    // Get all datetime offset columns and set them to utc, as otherwise the insert will 
                    // fail when parameterising the datetime offset
                    ChangeDateTimeToUtc(tableDefinition, datatable);

                    // Each input row becomes one DataRow in state Added, with missing or null
                    // values stored as DBNull. With zero input rows GetChanges returns null, and
                    // Update then throws ArgumentNullException, which the catch turns into a
                    // logged false.
                    foreach (var row in rowsToUpsert)
                    {
                        var newRow = datatable.NewRow();
                        foreach (var key in combinedColumnDefinitions.Keys)
                        {
                            if (row.TryGetValue(key, out var value))
                            {
                                newRow[key] = value ?? DBNull.Value;
                            }
                            else
                            {
                                newRow[key] = DBNull.Value;
                            }
                        }

                        datatable.Rows.Add(newRow);
                    }

                    // All new rows have state Added, so the changes only contain the rows to insert
                    var dataSetChanges = dataSet.GetChanges();

                    // Perform the insert
                    adapter.Update(dataSetChanges);

                    // Accept the changes if the update doesn't throw an exception
                    dataSet.Merge(dataSetChanges);
                    // These changes touch only the in-memory DataSet; the rows were already
                    // written by Update.
                    dataSet.AcceptChanges();
                }

                return true;
            }
            catch (Exception e)
            {
                logger.JalviviaError(e, "Error during BulkUpsert");
                return false;
            }
        }
        /// <summary>
        /// Picks the ordinary columns typed TimestampTz, e.g. StartTime and EndTime for CDRs, and
        /// matches them to schema columns ignoring case, so 'StartTime' also finds a column
        /// reported as 'starttime'. Each match gets DateTimeMode Utc. Key columns are not checked.
        /// </summary>
        private static void ChangeDateTimeToUtc(TableDefinition tableDefinition, DataTable newRows)
        {
            var columnNames = tableDefinition.Columns.Where(x => x.ColumnType == NpgsqlTypes.NpgsqlDbType.TimestampTz).Select(y => y.ColumnName).ToList();
            List<DataColumn> columns = [];
            foreach (DataColumn column in newRows.Columns)
            {
                if (columnNames.Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                {
                    columns.Add(column);
                }
            }

            foreach (var col in columns)
            {
                SetDateTimeMode(newRows, col, DataSetDateTime.Utc);
            }

        }

        /// <summary>
        /// DateTimeMode can be switched only in limited ways once a column holds rows. The column
        /// is therefore removed, changed and added back, with its values saved before and restored
        /// after. Re-adding puts the column last, which the adapter tolerates because it binds by
        /// name. Deleted rows are skipped because their current values cannot be read. Here it runs
        /// on the still empty filled table, so values has length 0.
        /// </summary>
        private static void SetDateTimeMode(DataTable table, DataColumn col, DataSetDateTime mode)
        {
            var values = new object[table.Rows.Count];
            for (int r = 0; r < values.Length; r++)
            {
                // preserve current values
                if (table.Rows[r].RowState != DataRowState.Deleted)
                    values[r] = table.Rows[r][col];
            }

            table.Columns.Remove(col);
            col.DateTimeMode = mode;
            table.Columns.Add(col);

            for (int r = 0; r < values.Length; r++)
            {
                if (table.Rows[r].RowState != DataRowState.Deleted)
                {
                    // preserve existing row state, since simply setting the value will change it
                    var currentState = table.Rows[r].RowState;
                    table.Rows[r][col] = values[r];
                    // Added and Modified rows keep their state after the assignment; only
                    // Unchanged rows need resetting.
                    if (currentState == DataRowState.Unchanged) // setting the value marked it as Modified; reset it
                        table.Rows[r].AcceptChanges();
                }
            }
        }
    }
}
