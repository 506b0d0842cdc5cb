/*
 * Covers licence handling: loading a key through a recording decryptor, refusing bad keys in the
 * parser, choosing a machine id generator per platform, and the HTTP client's calls to the licence
 * server. One of those calls is answered by a local HttpListener, and one goes to an address where
 * nothing answers.
 */
using DorviLia.DalroTra.BusinessLogic;
using DorviLia.DalroTra.Client;
using DorviLia.DalroTra.Client.Enums;
using DorviLia.DalroTra.Enums;
using DorviLia.DalroTra.Interfaces;
using DorviLia.DalroTra.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.CoreLibrary;

// Licence keys are "shiftedVariant|UniqueId|ciphertext", decrypted with this machine's id.
public class LicenseTests
{
    /// <summary>
    /// Stands in for the real decryptor. It records the arguments of the latest call, overwriting
    /// any earlier ones, and returns the plain text given to its constructor whatever it receives.
    /// </summary>
    private class RecordingDecryptor(string plainText) : IDecryptor
    {
        public (string Cipher, string MachineId, string UniqueId, LicenseVariant Variant) Call;
        public string Decrypt(string cipherText, string machineId, string uniqueId, LicenseVariant variant)
        {
            Call = (cipherText, machineId, uniqueId, variant);
            return plainText;
        }
    }

    /// <summary>
    /// Builds the first key part. The variant's value is shifted left by an amount drawn from
    /// ConsistantRandom with a fixed seed and written as a decimal string. The key parser is
    /// expected to undo this to find the variant.
    /// </summary>
    private static string KeyPrefix(LicenseVariant variant)
    {
        var shift = new ConsistantRandom(0x54).Next(2, 43252);
        // For a shift on a long, C# uses only the low six bits of the count, so only the drawn
        // amount modulo 64 takes effect.
        return (((long)variant) << shift).ToString();
    }

    [Fact]
    public void Key_parts_go_to_the_decryptor_and_the_plain_text_is_loaded()
    {
        var expires = new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        // The plain text is the bar-separated field list that the licence loads from. EXP carries
        // the expiry as ticks of local time.
        var decryptor = new RecordingDecryptor($"UID:u-1|MID:AABB|VER:3|EXP:{expires.ToLocalTime().Ticks}|VAR:ACCESSCODE|SN:SN-9|O:fc=true|");

        var license = new DorviLiaLicense(new DefaultSeedGen(), new StaticID("AABB"), decryptor,
            KeyPrefix(LicenseVariant.ACCESSCODE) + "|u-1|CIPHER");

        Assert.Equal(("CIPHER", "AABB", "u-1", LicenseVariant.ACCESSCODE), decryptor.Call);
        Assert.Equal(3, license.KeyVersion);
        // DateTime equality compares ticks and ignores Kind, so this expects the loaded expiry to
        // be back on the UTC value.
        Assert.Equal(expires, license.ExpireAt);
        Assert.Equal("SN-9", license.SerialNumber);
        Assert.True(license.Options.GetBool("fc"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not a key")]
    [InlineData("1|u-1|AAAA")] // GEN1: no decryptor for it
    public void Bad_key_is_refused(string key)
    {
        Assert.Null(new GatsbyLicenseParser(NullLogger.Instance).ParseLicense(key, "AABBCCDDEEFF"));
    }

    [Fact]
    public void Access_code_key_that_does_not_decrypt_on_this_machine_is_refused()
    {
        // The base64 payload is well formed and sits under a valid access-code prefix, yet it does
        // not decrypt with this machine id. The parser is expected to return null rather than
        // throw.
        var key = KeyPrefix(LicenseVariant.ACCESSCODE) + "|u-1|" + Convert.ToBase64String(new byte[32]);
        Assert.Null(new GatsbyLicenseParser(NullLogger.Instance).ParseLicense(key, "AABBCCDDEEFF"));
    }

    [Fact]
    public void Unloaded_or_missing_licence_is_not_valid()
    {
        var client = new GatsbyClient(new Uri("http://127.0.0.1:9/"), "", NullLogger.Instance);
        Assert.False(client.IsValid(null!));
        Assert.False(client.IsValid(new DorviLiaLicense()));
        Assert.False(client.ValidateExistingLicense("garbage"));
    }
}

public class MachineIdTests
{
    [Fact]
    public void Machine_id_comes_from_the_environment_override_else_from_the_platform()
    {
        // The environment variable is process-wide, so the finally block clears it before the
        // platform-based checks run.
        Environment.SetEnvironmentVariable(GatsbyClient.LICENSE_MACHINEID, "0011AABB");
        try
        {
            Assert.Equal("0011AABB", GatsbyClient.GetCurrentMachineIdGenerator().FindSystemID());
            Assert.Equal("0011AABB", GatsbyClient.GetCurrentMachineIdGenerator(Platforms.WINDOWS).FindSystemID());
        }
        finally
        {
            Environment.SetEnvironmentVariable(GatsbyClient.LICENSE_MACHINEID, null);
        }

        Assert.IsType<CSharpMacAddressID>(GatsbyClient.GetCurrentMachineIdGenerator());
        Assert.IsType<WindowsMotherboardID>(GatsbyClient.GetCurrentMachineIdGenerator(Platforms.WINDOWS));
        Assert.IsType<CSharpMacAddressID>(GatsbyClient.GetCurrentMachineIdGenerator(Platforms.FREEBSD));
        // Assert.Throws matches the exact type, so the Server platform must raise a plain
        // Exception, not a subclass of it.
        Assert.Throws<Exception>(() => GatsbyClient.GetCurrentMachineIdGenerator(Platforms.Server));
    }
}

public class LicenseServerClientTests
{
    [Fact]
    public async Task Usage_report_goes_to_the_licence_server_with_the_api_key_and_its_refusal_comes_back()
    {
        // Binding to port 0 lets the system pick a free port. The probe is then stopped so that
        // the HttpListener can take that port.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
        listener.Start();
        // The server side accepts one request, keeps its path and API key header, and answers 403,
        // so the test can see the status passed back.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var seen = (context.Request.Url!.AbsolutePath, context.Request.Headers["synskyapikey"]);
            context.Response.StatusCode = 403;
            context.Response.Close();
            return seen;
        });

        var client = new GatsbyClient(new Uri($"http://127.0.0.1:{port}/api/"), "key-1", NullLogger.Instance);
        var response = await Task.Run(() => client.SendUsageReports(new List<UsageReportItem>()));

        Assert.Equal(System.Net.HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal(("/api/usagereports", "key-1"), await served);
    }

    [Fact]
    public void Unreachable_licence_server_reads_as_a_failure()
    {
        var client = new GatsbyClient(new Uri("http://127.0.0.1:9/api/"), "key-1", NullLogger.Instance);
        // With nothing listening, the request is expected to come back as status 500 with no key
        // instead of an exception.
        var response = client.RequestLicenseV3(1, "", ProductTypeIDs.CE, "40.40.832");
        Assert.Equal(System.Net.HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Null(response.LicenseKey);
    }
}
