/*
 * Gives tests a repository on a real PostgreSQL database named by an environment variable. On
 * construction it creates the schema and the call activity table if they are missing, so the tests
 * can run against an empty database.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.FC.Database;

namespace DorviLia.Tests.FC;

// The Connect repository against the real PostgreSQL of DORVILIA_TEST_DB. The tables it needs are
// made as the 028 migrations S2001/S2005 make them, if they are not there yet.
public class ConnectDatabaseFixture
{
    public IDbConnectionFactory ConnectionFactory { get; }
    public SynergyConnectRepository Repository { get; }

    public ConnectDatabaseFixture()
    {
        // Without the variable the fixture fails at once, and every test in its collection fails
        // with it.
        string connectionString = Environment.GetEnvironmentVariable("DORVILIA_TEST_DB")
            ?? throw new InvalidOperationException("DORVILIA_TEST_DB is not set.");
        ConnectionFactory = new TestDbConnectionFactory(connectionString);
        Repository = new SynergyConnectRepository(ConnectionFactory);

        using var connection = ConnectionFactory.GetDbConnection();
        // IF NOT EXISTS lets this run on every start, and the gen_random_uuid default lets rows be
        // saved without an id.
        connection.Execute(@"CREATE SCHEMA IF NOT EXISTS synergyconnect;
CREATE TABLE IF NOT EXISTS synergyconnect.gatewaycallactivity
(
    Id text NOT NULL DEFAULT gen_random_uuid()::text PRIMARY KEY,
    TenantId text,
    GatewayCallId text,
    CreatedAt_utc timestamptz DEFAULT now(),
    ModifiedAt_utc timestamptz DEFAULT now(),
    Caller text,
    DialedUri text,
    DialedUriRaw text,
    MeetingTypeIdentifier text,
    MeetingURL text,
    MeetingId text,
    MeetingPassword text,
    SessionId text,
    InitiatedAt timestamp with time zone,
    ActualStartAt timestamp with time zone,
    ActualEndAt timestamp with time zone,
    EndReason text,
    Mediahostname text,
    EndpointDisplayName text,
    UsedCommonDialUri boolean default false,
    CallDetails text,
    DualScreen boolean default false,
    ConnectGo boolean default false
);");
    }
}

/// <summary>
/// xUnit creates the fixture once for all classes in this collection and runs those classes one
/// after another, so they share one database without running at the same time.
/// </summary>
[CollectionDefinition("ConnectDatabase")]
public class ConnectDatabaseCollection : ICollectionFixture<ConnectDatabaseFixture>
{
}
