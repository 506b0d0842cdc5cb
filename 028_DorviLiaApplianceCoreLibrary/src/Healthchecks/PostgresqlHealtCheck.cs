/*
 * Checks that the database can be reached by opening a connection from the factory and running
 * SELECT 1. GetNpgsqlConnection unwraps the connection to an NpgsqlConnection; it accepts a plain
 * or profiled connection and throws ArgumentException for anything else. That exception, a failed
 * open, a failed query or a cancellation all reach the catch and report the registration's failure
 * status with the exception.
 */
using System.Data.Common;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Npgsql;
using DorviLia.Appliance.Core.Library.ExtensionMethods;

namespace DorviLia.Appliance.Core.Library.Healthchecks;

public class PostgresqlHealtCheck :  IHealthCheck
{
    private readonly IDbConnectionFactory _dbConnectionFactory;
    
    public PostgresqlHealtCheck(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
           
    }
    
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = new CancellationToken())
    {
        try
        {
            using var connection = _dbConnectionFactory.GetDbConnection().GetNpgsqlConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1";
            // Open is synchronous, so only the query honours the cancellation token.
            connection.Open();
            await command.ExecuteScalarAsync(cancellationToken);
            return HealthCheckResult.Healthy();
        }
        catch (Exception ex)
        {
            return new HealthCheckResult(context.Registration.FailureStatus, exception: ex);
        }
    }
}
