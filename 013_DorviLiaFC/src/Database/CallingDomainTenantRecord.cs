/*
 * Pairs a domain string with a tenant id in a record that compares by value.
 */
namespace DorviLia.FC.Database;

public record CallingDomainTenantRecord(string Domain, string TenantId)
{
    public string Domain { get; init; } = Domain;
    public string TenantId { get; init; } = TenantId;
}
