/*
 * Tests CiscoEndpointReader against an in-process HTTP server that serves fixed XML for two paths.
 * The constructor picks a free loopback port, starts the listener and runs Serve in the
 * background. Serve answers 401 without the expected basic credentials, 404 for any other path,
 * and otherwise returns the XML. Dispose closes the listener, which ends Serve's loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorviLia.Config.Library.Endpoints;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.ConfigLibrary;

// CiscoEndpointReader against a local HttpListener that answers as a Cisco endpoint's xAPI over
// HTTP does: /status.xml and /configuration.xml behind basic authentication.
public class CiscoEndpointReaderTests : IDisposable
{
    private const string StatusXml = """
        <Status>
          <SystemUnit>
            <ProductId>Cisco Webex Room Kit</ProductId>
            <ProductType>Cisco Codec</ProductType>
            <Hardware><Module><SerialNumber>FOC1234X5YZ</SerialNumber></Module></Hardware>
            <Software><Version>ce11.5.1.5</Version></Software>
          </SystemUnit>
          <UserInterface><ContactInfo><Name>Board Room</Name><ContactMethod><Number>boardroom@dorvilia.local</Number></ContactMethod></ContactInfo></UserInterface>
          <RoomAnalytics><PeopleCount><Current>3</Current></PeopleCount></RoomAnalytics>
        </Status>
        """;

    private const string ConfigurationXml = """
        <Configuration>
          <NetworkServices><HTTP><Mode>HTTP+HTTPS</Mode></HTTP><XMLAPI><Mode>Off</Mode></XMLAPI></NetworkServices>
          <HttpFeedback><TlsVerify>Off</TlsVerify></HttpFeedback>
        </Configuration>
        """;

    private readonly HttpListener _listener = new();
    private readonly string _address;
    private readonly CiscoEndpointReader _reader = new(NullLogger<CiscoEndpointReader>.Instance);

    public CiscoEndpointReaderTests()
    {
        // Binding to port 0 lets the OS pick a free port. It is released right away so that
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _address = $"http://127.0.0.1:{port}";
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(_address + "/");
        _listener.Start();
        // Runs in the background for the life of the instance.
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once the listener is closed, GetContextAsync throws, and Serve returns.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            // Base64 of admin:secret, matching the credentials the tests pass.
            string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:secret"));
            string? body = context.Request.Url!.AbsolutePath switch
            {
                "/status.xml" => StatusXml,
                "/configuration.xml" => ConfigurationXml,
                _ => null
            };
            // Credentials are checked before the path, so a wrong password gives 401 even on an
            // unknown path.
            if (!string.Equals(context.Request.Headers["Authorization"], expected, StringComparison.OrdinalIgnoreCase))
                context.Response.StatusCode = 401;
            else if (body == null)
                context.Response.StatusCode = 404;
            else
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "text/xml";
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            // Closing the response sends it and frees the connection for the next request.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    [Fact]
    public async Task System_information_is_read_from_status_xml()
    {
        var info = await _reader.GetSystemInformation(_address, "admin", "secret", null!);

        Assert.Equal("Board Room", info.DisplayName);
        Assert.Equal("boardroom@dorvilia.local", info.URI);
        Assert.Equal("Cisco Webex Room Kit", info.ProductId);
        Assert.Equal("FOC1234X5YZ", info.SerialNumber);
        Assert.Equal("ce11.5.1.5", info.SoftwareVersion);
        Assert.True(info.HasPeopleCountSensor);
        // The status XML here has no HttpFeedback element.
        Assert.False(info.HasHttpFeedbackSlots);
    }

    [Fact]
    public async Task Critical_values_that_differ_from_the_required_value_are_reported()
    {
        var configuration = await _reader.GetConfiguration(_address, "admin", "secret", null!);

        // The first value matches; the second is Off where On is required, so it is reported; the
        // third path does not exist in the XML.
        var messages = _reader.CheckCriticalValues(configuration,
        [
            new CiscoCriticalValues { XPath = "/Configuration/NetworkServices/HTTP/Mode", RequiredValue = "HTTP+HTTPS", Message = "HTTP mode" },
            new CiscoCriticalValues { XPath = "/Configuration/NetworkServices/XMLAPI/Mode", RequiredValue = "On", Message = "XML API is off" },
            new CiscoCriticalValues { XPath = "/Configuration/Missing/Value", RequiredValue = "On", Message = "not present" }
        ]);

        // Only the differing value is reported; a path that is absent produces no message.
        Assert.Equal(["XML API is off"], messages);
        Assert.True(_reader.CheckHttpFeedbackSlotsAvailable(configuration));
    }

    [Fact]
    public async Task Wrong_password_fails_the_request()
    {
        // The 401 comes through as an HttpRequestException whose StatusCode is Unauthorized.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => _reader.GetSystemInformation(_address, "admin", "wrong", null!));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }
}
