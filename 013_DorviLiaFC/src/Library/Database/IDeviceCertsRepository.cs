/*
 * Stores device certificates as base64 text with a password and a cloud environment, per tenant
 * and device URI. Insert returns the new certificate id that Update, lookup and Delete then take.
 */
namespace DorviLia.FC.Library.Database;

public interface IDeviceCertsRepository
{
    Task<string> Insert(string deviceUri, string tenantId, string certBase64, string certPassword, string certificateCloudEnvironment);
    Task Update(string certId, string deviceUri, string certBase64, string certPassword, string certificateCloudEnvironment);
    Task<DeviceCert?> GetByCertificateId(string certId);
    Task<List<DeviceCert>> GetAllByTenantId(string tenantId);
    Task<DeviceCert?> GetByDeviceUri(string deviceUri, string tenantId);
    Task Delete(string certId);
}
