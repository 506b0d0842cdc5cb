/*
 * Declares async storage for per-tenant lobby certificates, each kept as base64 data with a
 * password and a cloud environment.
 */
using System.Security.Cryptography.X509Certificates;

namespace DorviLia.FC.Library.Database;

public interface ILobbyCertsRepository
{
    Task<string> Insert(string tenantId, string certBase64, string certPassword, string certificateCloudEnvironment);
    /// <summary>
    /// Update takes the same fields as Insert plus the id of the certificate to change.
    /// </summary>
    Task Update(string lobbyCertificateId, string tenantId, string certBase64, string certPassword,
        string certificateCloudEnvironment);
    Task<LobbyCert> GetByCertificateId(string lobbyCertificateId);
    Task<List<LobbyCert>> GetAllByTenantId(string tenantId);
    Task Delete(string lobbyCertificateId);
}
