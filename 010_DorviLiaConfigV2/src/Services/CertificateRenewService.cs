using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Certificates;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.Certificates;
using DorviLia.Config.Library.Models.VideoSystems;
using static DorviLia.Appliance.Core.Library.EncryptionHelper;

namespace DorviLia.ConfigV2.Services
{
    /// <summary>
    /// A background service that automatically renews teams certificates when they are about to expire. This service checks the expiration of device certificates and lobby certificates, and if they are near expiry, it will generate new certificates and update the necessary records in the database and any relevant APIs.
    /// </summary>
    public class CertificateRenewService : BackgroundService
    {
        private readonly CertificateGenerator _certificateGenerator;
        private readonly CertificateLoader _certificateLoader;
        private readonly ILobbyCertificateRepo _lobbyCertificateRepo;
        private readonly IVideoSystemDeviceCertificatesRepo _videoSystemDeviceCertificatesRepo;
        private readonly IConnectApiClientFactory _connectApiClientFactory;
        private readonly IConfigReader _configReader;
        private readonly TimeProvider _timeProvider;
        private readonly ILogger<CertificateRenewService> _logger;

        /// <summary>
        /// Each pass waits this long after the previous one finishes, so the start times drift
        /// later by however long a pass takes.
        /// </summary>
        private readonly TimeSpan _checkFrequency = TimeSpan.FromDays(1);
        /// <summary>
        /// A certificate is renewed once it has 10 days or less left. With a daily check, that
        /// gives about ten passes to retry a failed renewal before the certificate expires.
        /// </summary>
        private readonly TimeSpan _remainingDurationWhenRenewing = TimeSpan.FromDays(10);

        /// <summary>
        /// Dependency injection constructor for the CertificateRenewService. It initializes the service with the necessary dependencies for generating, loading, and managing teams certificates.
        /// </summary>
        /// <param name="certificateGenerator">Service used to create new PKCS12 certificates from the stored root certificate.</param>
        /// <param name="certificateLoader">Service used to read certificate metadata such as expiry dates and user principal names.</param>
        /// <param name="lobbyCertificateRepo">Repository holding persisted lobby certificates awaiting renewal.</param>
        /// <param name="videoSystemDeviceCertificatesRepo">Repository holding persisted device certificates awaiting renewal.</param>
        /// <param name="connectApiClientFactory">Factory used to communicate renewed certificates to the Connect certificate API.</param>
        /// <param name="configReader">Service used to locate the stored TEAMS root certificate and current video-system mappings.</param>
        /// <param name="timeProvider">Clock abstraction used to determine which certificates are within the renewal threshold.</param>
        /// <param name="logger">Logger used for renewal diagnostics and failure reporting.</param>
        public CertificateRenewService(CertificateGenerator certificateGenerator, CertificateLoader certificateLoader,
            ILobbyCertificateRepo lobbyCertificateRepo, IVideoSystemDeviceCertificatesRepo videoSystemDeviceCertificatesRepo,
            IConnectApiClientFactory connectApiClientFactory, IConfigReader configReader, TimeProvider timeProvider,
            ILogger<CertificateRenewService> logger)
        {
            _certificateGenerator = certificateGenerator;
            _certificateLoader = certificateLoader;
            _lobbyCertificateRepo = lobbyCertificateRepo;
            _videoSystemDeviceCertificatesRepo = videoSystemDeviceCertificatesRepo;
            _connectApiClientFactory = connectApiClientFactory;
            _configReader = configReader;
            _timeProvider = timeProvider;
            _logger = logger;
        }

        /// <summary>
        /// The first pass runs as soon as the service starts. The wait comes after each pass, not
        /// before.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Catching everything keeps the loop alive. A failed pass is logged and tried
                // again after the next wait.
                try
                {
                    await RenewCertificatesNearExpiry(stoppingToken);
                }
                catch (Exception e)
                {
                    _logger.JalviviaError(e, "Error when renewing certificates. " + e.Message);
                }

                // The wait goes through _timeProvider, so a substituted clock controls both this
                // delay and the expiry check in ShouldRenewCertificate.
                await Task.Delay(_checkFrequency, _timeProvider, stoppingToken).IgnoreExceptions();
            }
        }

        /// <summary>
        /// Checks all stored Teams device and lobby certificates, and renews any certificates that are within the configured expiry threshold. This method is called periodically by the background service and can also be called on demand.
        /// </summary>
        public async Task RenewCertificatesNearExpiry(CancellationToken cancellationToken = default)
        {
            // Settings are read fresh on every pass. Turning auto mode on or off, or replacing the
            // root certificate, takes effect on the next pass without a restart.
            var config = _configReader.GetConfigDirect();
            bool teamsCertificateAutoCheck = config.GetSingleConfiguration<bool>(ConfigIds.TEAMS_CERTIFICATE_AUTO);

            // When auto mode is off, neither device nor lobby certificates are touched.
            if (!teamsCertificateAutoCheck)
            {
                _logger.JalviviaDebug("Certificate renewal skipped because Teams certificate auto mode is disabled.");
                return;
            }

            // A missing root certificate or password skips the whole pass. A stored value that
            // cannot be decrypted or decoded throws instead, and ExecuteAsync logs it.
            var rootCertificate = GetRootCertificate(config);
            if (rootCertificate is null)
            {
                _logger.JalviviaDebug("Certificate renewal skipped because Teams root certificate is missing.");
                return;
            }

            // Each method catches failures per certificate. A failure while loading the device
            // list still propagates, and then the lobby pass is skipped too.
            await RenewDeviceCertificates(config, rootCertificate, cancellationToken);
            await RenewLobbyCertificates(rootCertificate, cancellationToken);
        }

        private GeneratedCertificate? GetRootCertificate(ChangedConfigurationSet config)
        {
            var rootCertificate = config.GetSingleConfiguration<string>(ConfigIds.TEAMS_ROOT_CERT);
            var rootCertificatePassword = config.GetSingleConfiguration<string>(ConfigIds.TEAMS_ROOT_CERT_PASSWORD);

            // Both the certificate and its password are required. If either is blank, the method
            // returns null rather than a partial root.
            if (string.IsNullOrWhiteSpace(rootCertificate) || string.IsNullOrWhiteSpace(rootCertificatePassword))
            {
                return null;
            }

            // The stored certificate is decrypted first and then base64-decoded into PFX bytes.
            // Text that is not valid base64 throws FormatException.
            return new GeneratedCertificate
            {
                CertificatePfx = Convert.FromBase64String(rootCertificate.tryDecrypt()!),
                Password = rootCertificatePassword.tryDecrypt()!
            };
        }

        /// <summary>
        /// Renews all device certificates that are near expiry. For each renewed certificate, it will update the local repository with the new certificate and also call the Connect API to update the certificate for the corresponding video system, if applicable.
        /// </summary>
        /// <param name="config">ChangedConfigurationSet holding all config values regarding certificates</param>
        /// <param name="rootCertificate">The active TEAMS root certificate used to re-issue the certificates</param>
        private async Task RenewDeviceCertificates(ChangedConfigurationSet config, GeneratedCertificate rootCertificate, CancellationToken cancellationToken)
        {
            var deviceCertificates = await _videoSystemDeviceCertificatesRepo.GetAll();
            // A missing video-system list is treated as empty. Device certificates are then still
            // renewed and saved locally, but none are sent to Connect.
            var videoSystems = config.GetSingleConfiguration<List<VideoSystemViewModel>>(ConfigIds.VIDEOSYSTEMS_PALMA) ?? new List<VideoSystemViewModel>();
            // Entries with a blank UniqueId are dropped. Duplicate ids keep only the first entry,
            // so ToDictionary does not throw on a repeated key.
            var videoSystemsById = videoSystems
                .Where(x => !string.IsNullOrWhiteSpace(x.UniqueId))
                .GroupBy(x => x.UniqueId)
                .ToDictionary(x => x.Key, x => x.First());

            foreach (var deviceCertificate in deviceCertificates)
            {
                // Each certificate has its own try block, so one unreadable certificate or failed
                // API call does not stop the rest.
                try
                {
                    if (!ShouldRenewCertificate(deviceCertificate.Certificate, deviceCertificate.CertificatePassword))
                    {
                        continue;
                    }

                    await RenewDeviceCertificate(deviceCertificate, videoSystemsById, rootCertificate, cancellationToken);
                }
                catch (Exception e)
                {
                    _logger.JalviviaError(e, "Failed to renew device certificate for video system '" + deviceCertificate.VideoSystemId + "'. " + e.Message);
                }
            }
        }

        private async Task RenewDeviceCertificate(VideoSystemDeviceCertificateRow deviceCertificate,
            Dictionary<string, VideoSystemViewModel> videoSystemsById,
            GeneratedCertificate rootCertificate,
            CancellationToken cancellationToken)
        {
            // A certificate whose video system is not in the config is still renewed and saved.
            // Only the Connect update is skipped.
            videoSystemsById.TryGetValue(deviceCertificate.VideoSystemId, out var videoSystem);

            // The stored UPN is preferred. If it is blank, the UPN is read from the current
            // certificate.
            var upn = GetCertificateUpn(deviceCertificate);
            if (string.IsNullOrWhiteSpace(upn))
            {
                _logger.JalviviaWarning("Skipping renewal for device certificate '" + deviceCertificate.VideoSystemId + "' because UPN is missing.");
                return;
            }

            _logger.JalviviaInformation("Generating new teams certificate for " + upn);

            // The new certificate is issued from the root for the same UPN. Its password comes
            // from the generator, not from the old row.
            var renewedCertContents = _certificateGenerator.GenerateCertificate(rootCertificate.CertificatePfx, rootCertificate.Password, upn);
            var renewedCertificateBase64 = Convert.ToBase64String(renewedCertContents.CertificatePfx);

            // Connect is updated before the local row is saved. If that call fails, the old
            // near-expiry row stays and is picked up again on the next pass.
            if (!string.IsNullOrWhiteSpace(videoSystem?.CertificateId))
            {
                var connectApi = _connectApiClientFactory.Create();
                await connectApi.DeviceCertUpdate(new DeviceCertUpdateRequestV4
                {
                    CertificateId = videoSystem.CertificateId,
                    DeviceUri = videoSystem.URI,
                    Certificate = renewedCertificateBase64,
                    CertificatePassword = renewedCertContents.Password,
                    CertificateCloudEnvironment = deviceCertificate.CertificateCloudEnvironment
                }, cancellationToken);
            }

            // CreatedAt is copied from the old row. The password is encrypted for storage, while
            // Connect receives it in plain form.
            await _videoSystemDeviceCertificatesRepo.Save(new VideoSystemDeviceCertificateRow
            {
                VideoSystemId = deviceCertificate.VideoSystemId,
                Certificate = renewedCertificateBase64,
                CertificatePassword = renewedCertContents.Password.tryEncrypt()!,
                UserPrincipalName = upn,
                CertificateCloudEnvironment = deviceCertificate.CertificateCloudEnvironment,
                CreatedAt = deviceCertificate.CreatedAt
            });
        }

        /// <summary>
        /// Renews all lobby certificates that are near expiry. For each renewed certificate, it will update the local repository with the new certificate and also call the Connect API to update or add the certificate for the corresponding user account.
        /// </summary>
        private async Task RenewLobbyCertificates(GeneratedCertificate rootCertificate, CancellationToken cancellationToken)
        {
            var lobbyCertificates = await _lobbyCertificateRepo.GetAll();
            // The Connect list is fetched only if at least one lobby certificate needs renewal,
            // and then only once per pass.
            LobbyCertGetAllResponseV1? connectLobbyCertificates = null;

            foreach (var lobbyCertificate in lobbyCertificates)
            {
                try
                {
                    if (!ShouldRenewCertificate(lobbyCertificate.Certificate, lobbyCertificate.CertificatePassword))
                    {
                        continue;
                    }

                    var connectApi = _connectApiClientFactory.Create();
                    // If the fetch throws, the field stays null, so the next certificate in the
                    // loop tries the fetch again.
                    connectLobbyCertificates ??= await connectApi.LobbyCertGetAll(cancellationToken);
                    await RenewLobbyCertificate(lobbyCertificate, connectLobbyCertificates, rootCertificate, cancellationToken);
                }
                catch (Exception e)
                {
                    _logger.JalviviaError(e, "Failed to renew lobby certificate for user '" + lobbyCertificate.UserPrincipalName + "'. " + e.Message);
                }
            }
        }

        private async Task RenewLobbyCertificate(LobbyCertificateRow lobbyCertificate,
            LobbyCertGetAllResponseV1 connectLobbyCertificates,
            GeneratedCertificate rootCertificate,
            CancellationToken cancellationToken)
        {
            var upn = GetCertificateUpn(lobbyCertificate);
            if (string.IsNullOrWhiteSpace(upn))
            {
                _logger.JalviviaWarning("Skipping lobby certificate renewal because UPN is missing.");
                return;
            }

            _logger.JalviviaInformation("Generating new teams lobby certificate for " + upn);

            var renewedCertContents = _certificateGenerator.GenerateCertificate(rootCertificate.CertificatePfx, rootCertificate.Password, upn);
            var renewedCertificateBase64 = Convert.ToBase64String(renewedCertContents.CertificatePfx);

            // Matching uses the exact base64 text of the old certificate. With no match, the
            // renewal is added to Connect as a new entry instead of updating one.
            var existingConnectLobbyCertificate = connectLobbyCertificates.FirstOrDefault(x => x.Certificate == lobbyCertificate.Certificate);
            var connectApi = _connectApiClientFactory.Create();

            if (existingConnectLobbyCertificate is not null)
            {
                await connectApi.LobbyCertUpdate(new LobbyCertUpdateRequestV1
                {
                    LobbyCertificateId = existingConnectLobbyCertificate.LobbyCertificateId,
                    Certificate = renewedCertificateBase64,
                    CertificatePassword = renewedCertContents.Password,
                    CertificateCloudEnvironment = lobbyCertificate.CertificateCloudEnvironment
                }, cancellationToken);
            }
            else
            {
                await connectApi.LobbyCertSave(new LobbyCertSaveRequestV1
                {
                    Certificate = renewedCertificateBase64,
                    CertificatePassword = renewedCertContents.Password,
                    CertificateCloudEnvironment = lobbyCertificate.CertificateCloudEnvironment
                }, cancellationToken);
            }

            // The old row is removed by its stored UserPrincipalName, and the new row is saved
            // under the resolved, trimmed upn. If Save fails after Delete, Connect already holds
            // the new certificate but no local row remains.
            await _lobbyCertificateRepo.Delete(lobbyCertificate.UserPrincipalName);
            await _lobbyCertificateRepo.Save(new LobbyCertificateRow
            {
                Certificate = renewedCertificateBase64,
                CertificatePassword = renewedCertContents.Password.tryEncrypt()!,
                UserPrincipalName = upn,
                CertificateCloudEnvironment = lobbyCertificate.CertificateCloudEnvironment,
                CreatedAt = lobbyCertificate.CreatedAt
            });
        }

        private bool ShouldRenewCertificate(string certificateBase64, string certificatePassword)
        {
            // The stored password is encrypted and must be decrypted before the PKCS12 data can be
            // loaded.
            var certDetails = _certificateLoader.LoadPkcs12Cert(certificateBase64, certificatePassword.tryDecrypt()!);
            // The comparison is in UTC and inclusive. A certificate valid for exactly 10 more days
            // is renewed; one valid for 11 days is left for a later pass.
            return certDetails.ValidTo <= _timeProvider.GetUtcNow().UtcDateTime.Add(_remainingDurationWhenRenewing);
        }

        private string GetCertificateUpn(TeamsCertificateRow certificateRow)
        {
            if (!string.IsNullOrWhiteSpace(certificateRow.UserPrincipalName))
            {
                // The stored UPN is trimmed. The fallback returns whatever UPN the certificate
                // holds, which may be blank, and callers skip the certificate in that case.
                return certificateRow.UserPrincipalName.Trim();
            }

            var certificateDetails = _certificateLoader.LoadPkcs12Cert(certificateRow.Certificate, certificateRow.CertificatePassword.tryDecrypt()!);
            return certificateDetails.UserPrincipalName;
        }
    }
}
