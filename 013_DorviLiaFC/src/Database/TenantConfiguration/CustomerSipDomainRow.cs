/*
 * Immutable record of a tenant's SIP domain with optional id and two timestamps; every property,
 * even Id, must be set.
 */
namespace DorviLia.FC.Database.TenantConfiguration;

public record CustomerSipDomainRow
{
    public required int? Id { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required DateTimeOffset ModifiedAtUtc { get; init; }
    public required string TenantId { get; init; }
    public required string FromSipDomain { get; init; }
}
