/*
 * Each test saves one SIP domain for a tenant, loads it into a DomainTenantLookupService and asks
 * a SipFromUriMatcher built on that lookup for the tenant of a caller URI. MatcherWithDomain
 * creates the domain table if needed and saves the row. It then waits until the lookup has cached
 * the domain and stops the service before handing it to the matcher, so each matcher answers from
 * what was already loaded.
 */
using Dapper;
using DorviLia.FC.Library.ConnectConfiguration.Database;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.FC;

// The calling SIP URI's domain names the tenant, through the customer SIP domains in the database.
[Collection("ConnectDatabase")]
public class SipFromUriMatcherTests(ConnectDatabaseFixture fixture)
{
    private async Task<SipFromUriMatcher> MatcherWithDomain(string domain, string tenantId)
    {
        using (var connection = fixture.ConnectionFactory.GetDbConnection())
        {
            // The table has a unique constraint on fromsipdomain, so each test passes a new
            // GUID-based domain rather than a fixed one that a rerun would collide with.
            await connection.ExecuteAsync(@"CREATE TABLE IF NOT EXISTS synergyconnect.tenantsipdomains (
  id INT GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
  fromsipdomain varchar,
  tenantid varchar NULL,
  CreatedAt_utc timestamptz DEFAULT now(),
  ModifiedAt_utc timestamptz DEFAULT now(),
  UNIQUE(fromsipdomain)
);");
        }
        var repository = new CustomerSipDomainRepository(new CustomerSipDomainRawSqlHandler(fixture.ConnectionFactory));
        await repository.SaveCustomerSipDomainItem(new() { TenantId = tenantId, FromSipDomain = domain });

        var lookup = new DomainTenantLookupService(repository, NullLogger<DomainTenantLookupService>.Instance);
        await lookup.StartAsync(CancellationToken.None);
        // The first load runs in the background; wait until it has cached the new domain.
        for (int i = 0; i < 100 && lookup.GetTenantIdByCallingSip("probe@" + domain) != tenantId; i++)
        {
            // The loop runs at most 100 rounds of 50 ms, about five seconds. If the domain never
            // shows up, the loop still ends and the test's own assertions fail.
            await Task.Delay(50);
        }
        await lookup.StopAsync(CancellationToken.None);
        return new SipFromUriMatcher(lookup);
    }

    [Fact]
    public async Task A_caller_in_a_customer_domain_belongs_to_that_tenant()
    {
        string domain = Guid.NewGuid().ToString("N") + ".customer.example";
        var matcher = await MatcherWithDomain(domain, "tenant-sip-1");

        Assert.Equal("tenant-sip-1", await matcher.GetTenantId("sip:room1@" + domain));
        // The second call drops the sip: scheme and upper-cases the domain, and must still find
        // the tenant, so the match ignores both differences.
        Assert.Equal("tenant-sip-1", await matcher.GetTenantId("room2@" + domain.ToUpperInvariant()));
    }

    [Fact]
    public async Task A_caller_in_an_unknown_domain_gets_the_unknown_tenant()
    {
        var matcher = await MatcherWithDomain(Guid.NewGuid().ToString("N") + ".customer.example", "tenant-sip-2");

        // A domain with no saved row maps to the fixed string unknown-tenant-id.
        Assert.Equal("unknown-tenant-id", await matcher.GetTenantId("room@elsewhere.example"));
    }

    [Fact]
    public async Task A_caller_uri_without_a_domain_is_refused()
    {
        var matcher = await MatcherWithDomain(Guid.NewGuid().ToString("N") + ".customer.example", "tenant-sip-3");

        // Text with no @ and no domain part throws ArgumentException instead of falling back to
        // the unknown tenant.
        await Assert.ThrowsAsync<ArgumentException>(() => matcher.GetTenantId("not a sip uri"));
    }
}
