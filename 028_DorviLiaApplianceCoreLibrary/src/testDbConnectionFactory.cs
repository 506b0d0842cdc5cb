/*
 * Supplies PostgreSQL connections from a fixed connection string; each call returns a new,
 * unopened NpgsqlConnection that the caller opens and disposes.
 */
using Npgsql;
using DorviLia.Core.Library.Log;
using System.Data;

namespace DorviLia.Appliance.Core.Library;

public class TestDbConnectionFactory : IDbConnectionFactory
{
    string _connstr;
    public TestDbConnectionFactory(string connectionString) {
        _connstr = connectionString;
    }
    public IDbConnection GetDbConnection()
    {
        return new NpgsqlConnection(_connstr);
    }
}
