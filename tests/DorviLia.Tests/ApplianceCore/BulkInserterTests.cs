/*
 * Runs BulkInserter against a real PostgreSQL database, taken from DORVILIA_TEST_DB or a local
 * default, in a table created for each test and dropped afterwards. The tests expect that a second
 * insert with an existing key keeps the first row and that a column missing from a row is stored
 * as null. They also expect that a row naming a column outside the definition stores nothing.
 */
using System.Data;
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using NpgsqlTypes;

namespace DorviLia.Tests.ApplianceCore;

public class BulkInserterTests
{
    private class TestDb : IDbConnectionFactory
    {
        public IDbConnection GetDbConnection() => new NpgsqlConnection(Environment.GetEnvironmentVariable("DORVILIA_TEST_DB")
            ?? "Host=127.0.0.1;Port=5432;Database=dorvilia;Username=dorvilia;Password=dorvilia");
    }

    private readonly TestDb _db = new();
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own table name of eight hex
    /// characters and parallel tests never share a table.
    /// </summary>
    private readonly string _table = "bulk_" + Guid.NewGuid().ToString("N")[..8];

    private TableDefinition CreateTable()
    {
        using var conn = _db.GetDbConnection();
        conn.Execute($"CREATE TABLE public.{_table} (id integer PRIMARY KEY, name text, created timestamptz)");
        return new TableDefinition
        {
            SchemaName = "public",
            TableName = _table,
            KeyDefinition = new Dictionary<string, NpgsqlDbType> { ["id"] = NpgsqlDbType.Integer },
            Columns = new List<TableDefinition.ColumnDefinition>
            {
                new() { ColumnName = "name", ColumnType = NpgsqlDbType.Text },
                new() { ColumnName = "created", ColumnType = NpgsqlDbType.TimestampTz },
            }
        };
    }

    private void Drop()
    {
        using var conn = _db.GetDbConnection();
        conn.Execute($"DROP TABLE IF EXISTS public.{_table}");
    }

    [Fact]
    public void Rows_are_inserted_and_an_existing_key_is_left_alone()
    {
        var definition = CreateTable();
        try
        {
            BulkInserter.BulkInsert(_db, new List<Dictionary<string, object>>
            {
                new() { ["id"] = 1, ["name"] = "first", ["created"] = DateTime.UtcNow },
                new() { ["id"] = 2, ["name"] = "second" },
            }, definition, NullLogger.Instance);
            BulkInserter.BulkInsert(_db, new List<Dictionary<string, object>>
            {
                new() { ["id"] = 1, ["name"] = "changed" },
                new() { ["id"] = 3, ["name"] = "third" },
            }, definition, NullLogger.Instance);

            using var conn = _db.GetDbConnection();
            var rows = conn.Query<(int id, string name)>($"SELECT id, name FROM public.{_table} ORDER BY id").ToList();
            Assert.Equal(new[] { (1, "first"), (2, "second"), (3, "third") }, rows);
            // Row 2 was given no created value, so it must be null and not some default time.
            Assert.Null(conn.ExecuteScalar<DateTime?>($"SELECT created FROM public.{_table} WHERE id = 2"));
        }
        finally { Drop(); }
    }

    [Fact]
    public void A_row_with_an_unknown_column_stores_nothing()
    {
        var definition = CreateTable();
        try
        {
            BulkInserter.BulkInsert(_db, new List<Dictionary<string, object>>
            {
                new() { ["id"] = 1, ["nosuchcolumn"] = "x" },
            }, definition, NullLogger.Instance);

            using var conn = _db.GetDbConnection();
            // Even the row's id is not stored, so the unknown column makes the whole row fail
            // rather than being silently dropped.
            Assert.Equal(0, conn.ExecuteScalar<int>($"SELECT count(*) FROM public.{_table}"));
        }
        finally { Drop(); }
    }
}
