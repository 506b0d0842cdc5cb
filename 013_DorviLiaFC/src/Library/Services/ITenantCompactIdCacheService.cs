/*
 * Maps a compact tenant id to a tenant id, which may be null.
 */
namespace DorviLia.FC.Library.Services;

public interface ITenantCompactIdCacheService

{
    string? GetTenantIdByCompactId(string compactTenantId);
}
