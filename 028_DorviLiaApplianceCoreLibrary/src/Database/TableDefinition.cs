/*
 * Describes a PostgreSQL table by schema, name, key columns mapped to their Npgsql types, and a
 * list of further named and typed columns.
 */
using System.Collections.Generic;
using NpgsqlTypes;

namespace DorviLia.Appliance.Core.Library.Database;

public class TableDefinition
{
    public required string                          SchemaName    { get; set; }
    public required string                          TableName     { get; set; }
    public required Dictionary<string, NpgsqlDbType> KeyDefinition { get; set; }

    public List<ColumnDefinition> Columns { get; set; }


    public class ColumnDefinition
    {
        public string        ColumnName { get; set; }
        public NpgsqlDbType ColumnType { get; set; }
    }
}
