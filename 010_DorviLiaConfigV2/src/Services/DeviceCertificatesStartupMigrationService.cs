/*
 * Runs once at startup to copy device certificates from Connect into the local certificate table.
 * Each remote certificate is matched to a saved video system by its device URI. Nothing is
 * downloaded unless the saved configuration has a video system with a certificate id and the local
 * table is empty. The config repository comes from a scope created for this run and released when
 * it ends. Any exception is logged as a warning and swallowed so startup continues.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Models.VideoSystems;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Services;

/// <summary>
/// One-shot startup migration that hydrates local device certificates from Connect's devicecert endpoint.
/// </summary>
public class DeviceCertificatesStartupMigrationService(
    IServiceScopeFactory scopeFactory,
    IVideoSystemDeviceCertificatesRepo localCertificatesRepo,
    IConnectApiClientFactory connectApiClientFactory,
    CertificateLoader certificateLoader,
    ILogger<DeviceCertificatesStartupMigrationService> logger) : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly IVideoSystemDeviceCertificatesRepo _localCertificatesRepo = localCertificatesRepo;
    private readonly IConnectApiClientFactory _connectApiClientFactory = connectApiClientFactory;
    private readonly CertificateLoader _certificateLoader = certificateLoader;
    private readonly ILogger<DeviceCertificatesStartupMigrationService> _logger = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IConfigV2RepoService configRepo = scope.ServiceProvider.GetRequiredService<IConfigV2RepoService>();
            FullConfig? savedConfig = await configRepo.GetSavedConfig();

            List<VideoSystemVM> videoSystems = savedConfig?.VideoSystems ?? [];
            // This list only gates the run. The URI map below is built from every video system,
            // including those without a certificate id.
            List<VideoSystemVM> videoSystemsWithConnectCertId = [.. videoSystems.Where(x => !string.IsNullOrWhiteSpace(x.CertificateId))];
            if (videoSystemsWithConnectCertId.Count == 0)
            {
                _logger.JalviviaInformation("Device certificate startup migration skipped: no video systems have CONNECT certificate ids.");
                return;
            }

            // Any existing row skips the whole migration, so an earlier run that saved only some
            // certificates is not completed here.
            bool hasLocalRows = await _localCertificatesRepo.HasAny();
            if (hasLocalRows)
            {
                _logger.JalviviaInformation("Device certificate startup migration skipped: local device certificate table already contains rows.");
                return;
            }

            IConnectApiClient connectClient = _connectApiClientFactory.Create();
            DeviceCertGetAllResponseV4? remoteCertificates = await connectClient.DeviceCertGetAll(stoppingToken);

            // URIs are trimmed and compared ignoring case. When two video systems share a URI, the
            // first in config order wins: "Room1" and " room1 " collapse to one key mapped to the
            // first.
            Dictionary<string, VideoSystemVM> videoSystemByUri = videoSystems.Where(x => !string.IsNullOrWhiteSpace(x.URI))
                .GroupBy(x => x.URI.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

            // A null response counts as zero found, and the loop below iterates an empty
            // collection instead.
            int connectCertificatesFoundCount = remoteCertificates?.Count ?? 0;
            int connectCertificatesMappedToVideoSystemsCount = 0;
            int localCertificatesSavedCount = 0;
            int connectCertificatesUnmappedCount = 0;

            foreach (DeviceCertGetRawResponseV4 cert in remoteCertificates ?? new DeviceCertGetAllResponseV4())
            {
                string? deviceUri = cert.DeviceUri?.Trim();
                // A certificate with a blank URI or no matching video system is counted as
                // unmapped and not saved.
                if (string.IsNullOrWhiteSpace(deviceUri) || !videoSystemByUri.TryGetValue(deviceUri, out VideoSystemVM? videoSystem))
                {
                    connectCertificatesUnmappedCount += 1;
                    continue;
                }

                connectCertificatesMappedToVideoSystemsCount += 1;

                // If the UPN cannot be read, the row is still saved with a null UPN. The cloud
                // environment is stored as the string form of the parsed value.
                VideoSystemDeviceCertificateRow localCert = new()
                {
                    VideoSystemId = videoSystem.UniqueId,
                    Certificate = cert.Certificate,
                    CertificatePassword = cert.CertificatePassword,
                    UserPrincipalName = TryGetUserPrincipalName(cert.Certificate, cert.CertificatePassword),
                    CertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(cert.CertificateCloudEnvironment).ToString()
                };

                // Certificates are saved one at a time. An exception here stops the loop, skipping
                // the remaining certificates and the summary log.
                await _localCertificatesRepo.Save(localCert);
                localCertificatesSavedCount += 1;
            }

            _logger.JalviviaInformation($"Device certificate startup migration finished. ConnectCertificatesFoundCount: '{connectCertificatesFoundCount}', ConnectCertificatesMappedToVideoSystemsCount: '{connectCertificatesMappedToVideoSystemsCount}', LocalCertificatesSavedCount: '{localCertificatesSavedCount}', ConnectCertificatesUnmappedCount: '{connectCertificatesUnmappedCount}'.");
        }
        catch (Exception ex) { _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' in device certificate startup migration. Startup will continue."); }
    }

    /// <summary>
    /// Decrypts the stored password, loads the PKCS#12 certificate and reads its UPN. Any failure
    /// is logged and yields null, so one bad certificate does not abort the migration.
    /// </summary>
    private string? TryGetUserPrincipalName(string certificateBase64, string certificatePassword)
    {
        try
        {
            string password = EncryptionHelper.tryDecrypt(certificatePassword);
            return _certificateLoader.LoadAndValidatePkcs12Cert(certificateBase64, password).UserPrincipalName;
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, "Failed to extract UPN while migrating a device certificate to synergyconfig.devicecerts.");
            return null;
        }
    }
}
