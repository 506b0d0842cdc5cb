/*
 * Hosts the events web server in process through WebApplicationFactory and posts Cisco endpoint
 * XML to /events/ciscoendpoints. The factory first points the app at LorravoDatabase's bootstrap
 * and publishes configuration set 1, which holds one endpoint with the Serial below. The tests
 * then poll synergyevents.ready for the converted event. Where needed, they run the matching
 * adapter to see the event reach its final table.
 */
using System.Text;
using Dapper;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.lorravo;
using DorviLia.lorravoadapter.DataAdapters;
using DorviLia.lorravoadapter.DataPipes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.Lorravo;

/// <summary>
/// 033 in process on its Startup, with one Cisco endpoint in the published config set.
/// </summary>
public class LorravoWebTests : IClassFixture<LorravoWebTests.Factory>
{
    /// <summary>
    /// Must equal the SerialNumber in the endpoint config that the factory publishes. A post with
    /// any other serial is dropped, as the last test shows.
    /// </summary>
    public const string Serial = "FOC0000LORRAVO";

    public class Factory : WebApplicationFactory<Startup>
    {
        public Factory()
        {
            // The host is built later, on the first CreateClient, so this override is already in
            // place when Startup runs.
            StaticConfigurations.BootstrapPersistentDataOverride = LorravoDatabase.Bootstrap;
            using var conn = LorravoDatabase.Connections.GetDbConnection();
            // Empty lists for the connection and unbook settings, and a single enabled endpoint
            // with UniqueId lorravo-test, the Serial and a room address.
            var settings = new Dictionary<ConfigIds, string>
            {
                [ConfigIds.AppliancesConnections] = "[]",
                [ConfigIds.unbookCondition] = "[]",
                [ConfigIds.EndpointConfig] = $"[{{\"UniqueId\":\"lorravo-test\",\"Enabled\":true,\"SerialNumber\":\"{Serial}\",\"RoomAddress\":\"lorravo-room@example.com\"}}]",
            };
            // ON CONFLICT DO NOTHING keeps a set row left by an earlier run or factory.
            conn.Execute("INSERT INTO synergyconfig.configurationset(configurationsetid, label, published) VALUES (1, 'lorravo tests', true) ON CONFLICT DO NOTHING");
            foreach (var setting in settings)
            {
                // Adds a definition row for each setting, or leaves the existing one alone.
                conn.Execute("INSERT INTO synergyconfig.config(configid, label, type, required) VALUES (@id, @label, 'json', false) ON CONFLICT DO NOTHING",
                    new { id = (int)setting.Key, label = setting.Key.ToString() });
                // Upserts on (configurationsetid, configid), so a rerun overwrites the value
                // instead of failing on the existing row.
                conn.Execute(@"INSERT INTO synergyconfig.configurationsetdata(configurationsetid, configid, value) VALUES (1, @id, @value::jsonb)
                               ON CONFLICT (configurationsetid, configid) DO UPDATE SET value = excluded.value",
                    new { id = (int)setting.Key, value = setting.Value });
            }
        }

        /// <summary>
        /// Builds a generic host on Startup, which the factory then runs on its test server.
        /// </summary>
        protected override IHostBuilder CreateHostBuilder() =>
            Host.CreateDefaultBuilder().ConfigureWebHostDefaults(web => web.UseStartup<Startup>());
    }

    private readonly Factory _factory;

    public LorravoWebTests(Factory factory) => _factory = factory;

    private static StringContent Xml(string xml) => new(xml, Encoding.UTF8, "text/xml");

    [Fact]
    public async Task Status_says_the_server_runs()
    {
        Assert.Equal("Events web server is running!", await _factory.CreateClient().GetStringAsync("/events/status"));
    }

    [Fact]
    public async Task A_people_count_posted_by_the_endpoint_ends_as_sensor_data()
    {
        var client = _factory.CreateClient();
        // A random count from 100 to 999 tells this post's event apart from those of earlier runs
        // in the shared table.
        var count = Random.Shared.Next(100, 1000).ToString();
        var response = await client.PostAsync("/events/ciscoendpoints", Xml(
            $"<Status><Identification><SerialNumber>{Serial}</SerialNumber></Identification><RoomAnalytics><PeopleCount><Current>{count}</Current></PeopleCount></RoomAnalytics></Status>"));
        response.EnsureSuccessStatusCode();

        using var conn = LorravoDatabase.Connections.GetDbConnection();
        // Waits up to 30 seconds for the ready row whose JSON holds the count as "Value".
        var readyId = LorravoDatabase.WaitFor(() => conn.QueryFirstOrDefault<long?>(
            "SELECT id FROM synergyevents.ready WHERE eventkind = 'EndpointSensorData' AND readydata LIKE @like", new { like = $"%\"Value\":\"{count}\"%" }), id => id != null, 30);
        Assert.NotNull(readyId);

        // Running JoinDataAdapter carries the ready event into synergyjoin.sensordata, keyed by
        // the serial with sensor type peoplecount.
        using var adapter = new JoinDataAdapter(LorravoDatabase.Connections, new DataFetching(LorravoDatabase.Bootstrap, NullLogger<DataFetching>.Instance), NullLogger<JoinDataAdapter>.Instance);
        adapter.Run();
        var value = LorravoDatabase.WaitFor(() => conn.QueryFirstOrDefault<string>(
            "SELECT value FROM synergyjoin.sensordata WHERE sensorid = @Serial AND value = @count AND sensortype = 'peoplecount'", new { Serial, count }), v => v != null);
        Assert.Equal(count, value);
    }

    [Fact]
    public async Task A_call_that_rings_and_connects_becomes_the_endpoints_current_call()
    {
        var client = _factory.CreateClient();
        // A random call id from 1000 to 99999, also used in the callback URI that the queries
        // search for.
        var callId = Random.Shared.Next(1000, 100000);
        // Builds one status post for the call, with the given state element placed inside the Call
        // item. The two posts below send it ringing, then connected.
        string Call(string state) =>
            $"<Status><Identification><SerialNumber>{Serial}</SerialNumber></Identification><Call item=\"{callId}\">{state}<CallbackNumber>sip:{callId}@example.com</CallbackNumber><Direction>Outgoing</Direction></Call></Status>";
        (await client.PostAsync("/events/ciscoendpoints", Xml(Call("<AnswerState>Unanswered</AnswerState>")))).EnsureSuccessStatusCode();
        (await client.PostAsync("/events/ciscoendpoints", Xml(Call("<Status>Connected</Status>")))).EnsureSuccessStatusCode();

        using var conn = LorravoDatabase.Connections.GetDbConnection();
        // After both posts, a ready row with subtype callconnected and this call's callback URI
        // must appear.
        Assert.NotNull(LorravoDatabase.WaitFor(() => conn.QueryFirstOrDefault<long?>(
            "SELECT id FROM synergyevents.ready WHERE eventsubtype = 'callconnected' AND readydata LIKE @like", new { like = $"%sip:{callId}@example.com%" }), id => id != null, 30));

        var status = new EndpointStatusRepository(LorravoDatabase.Connections);
        using var adapter = new EndpointEventsDataAdapter(new DataFetching(LorravoDatabase.Bootstrap, NullLogger<DataFetching>.Instance), status, NullLogger<EndpointEventsDataAdapter>.Instance);
        adapter.Run();
        // The current call is stored under the endpoint's UniqueId, lorravo-test, not under its
        // serial.
        Assert.Equal(callId.ToString(), LorravoDatabase.WaitFor(() => status.GetStatusValue("lorravo-test", EndpointStatusKeys.CurrentCallId), v => v == callId.ToString()));
        Assert.Equal($"sip:{callId}@example.com", status.GetStatusValue("lorravo-test", EndpointStatusKeys.CurrentCallUri));
    }

    [Fact]
    public async Task An_event_from_an_unknown_endpoint_is_dropped()
    {
        var serial = "UNKNOWN" + Guid.NewGuid().ToString("N");
        var response = await _factory.CreateClient().PostAsync("/events/ciscoendpoints", Xml(
            $"<Status><Identification><SerialNumber>{serial}</SerialNumber></Identification><RoomAnalytics><PeopleCount><Current>2</Current></PeopleCount></RoomAnalytics></Status>"));
        // The post still succeeds, and the event is dropped without an error response.
        response.EnsureSuccessStatusCode();

        using var conn = LorravoDatabase.Connections.GetDbConnection();
        // No raw row holds the unknown serial, so the event never entered synergyevents.raw.
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT count(*) FROM synergyevents.raw WHERE rawdata LIKE @like", new { like = $"%{serial}%" }));
    }
}
