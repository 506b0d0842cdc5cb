/*
 * Drives BasicAuthenticationHandler directly, with no web host, for a room set up as a Poly
 * endpoint with basic auth on and an encrypted shared password. Authenticate builds the handler
 * over a StatusDataManager on the test database and puts a Basic header on a fresh HttpContext. It
 * then initializes the handler and authenticates. The tests check the result and the status row
 * written for the room, then delete that row.
 */
using System.Text;
using System.Text.Encodings.Web;
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.JOIN.Webserver;
using DorviLia.JOIN.Webserver.Auth;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using static DorviLia.Appliance.Core.Library.Keys.EndpointHealthCheckKeys;

namespace DorviLia.Tests.JoinWebserver;

public class BasicAuthenticationHandlerTests
{
    private readonly IDbConnectionFactory _db = new TestDbConnectionFactory(Environment.GetEnvironmentVariable("DORVILIA_TEST_DB")
        ?? throw new InvalidOperationException("DORVILIA_TEST_DB is not set."));

    private async Task<(AuthenticateResult Result, HttpContext Context)> Authenticate(string room, string user, string password)
    {
        var settings = new ApplicationSettings
        {
            APIEWSEmulatorBasicAuthEnabled = true,
            APIEWSEmulatorPassword = EncryptionHelper.Encrypt("poly-secret"),
            endpoints = [new DorviLia.SMS.Library.Models.Endpoint { Alias = room, VideoSystems = [new EndpointHardware { polycom = true }] }]
        };
        var handler = new BasicAuthenticationHandler(new JoinWebServerConfiguration(settings), new StatusDataManager(_db),
            new StaticOptionsMonitor(), NullLoggerFactory.Instance, UrlEncoder.Default, NullLogger<BasicAuthenticationHandler>.Instance);
        var context = new DefaultHttpContext();
        // Basic credentials are user:password, encoded as UTF-8 and then Base64.
        context.Request.Headers.Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        // AuthenticateAsync needs the handler initialized with a scheme and a context first.
        await handler.InitializeAsync(new AuthenticationScheme("Basic", null, typeof(BasicAuthenticationHandler)), context);
        return (await handler.AuthenticateAsync(), context);
    }

    [Fact]
    public async Task A_wrong_password_is_refused_with_403_and_recorded()
    {
        // A GUID in the room name keeps its status rows apart from those of other tests and runs.
        var room = $"room-{Guid.NewGuid():N}@dorvilia.local";

        var (result, context) = await Authenticate(room, room, "wrong");

        Assert.False(result.Succeeded);
        // The 403 comes from running the authorization result handler on the same context after
        // the failed authentication. Its next delegate does nothing.
        await new Replace401With403AuthorizationResultHandler().HandleAsync(_ => Task.CompletedTask, context, null!, null!);
        Assert.Equal(403, context.Response.StatusCode);
        using var db = _db.GetDbConnection();
        // The failed attempt is recorded under the room name, with event type EwsAuthSuccess and
        // the value false.
        Assert.Equal("false", await db.QuerySingleAsync<string>("SELECT eventvalue FROM telvaro.status_data WHERE eventkey = @room AND eventtype = @type", new { room, type = EwsAuthSuccess }));
        await db.ExecuteAsync("DELETE FROM telvaro.status_data WHERE eventkey = @room", new { room });
    }

    [Fact]
    public async Task The_shared_poly_password_signs_the_room_in_with_the_poly_role()
    {
        var room = $"room-{Guid.NewGuid():N}@dorvilia.local";

        // The user name is upper-cased against a lower-case alias, and sign-in must still succeed,
        // so the endpoint match ignores case.
        var (result, _) = await Authenticate(room, room.ToUpperInvariant(), "poly-secret");

        Assert.True(result.Succeeded);
        Assert.True(result.Principal!.IsInRole("Poly"));
        using var db = _db.GetDbConnection();
        // The cleanup uses the upper-cased name, the form in which the user signed in.
        await db.ExecuteAsync("DELETE FROM telvaro.status_data WHERE eventkey = @key", new { key = room.ToUpperInvariant() });
    }

    /// <summary>
    /// Returns one default options object for any scheme name and registers no change listener.
    /// </summary>
    private sealed class StaticOptionsMonitor : IOptionsMonitor<AuthenticationSchemeOptions>
    {
        public AuthenticationSchemeOptions CurrentValue { get; } = new();
        public AuthenticationSchemeOptions Get(string? name) => CurrentValue;
        public IDisposable? OnChange(Action<AuthenticationSchemeOptions, string?> listener) => null;
    }
}
