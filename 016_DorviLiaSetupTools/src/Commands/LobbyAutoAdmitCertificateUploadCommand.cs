/*
 * Sets up the certificates used to admit devices automatically from a meeting lobby, then reports
 * the eligible video endpoints to the remote config API. Execute checks the arguments, loads or
 * creates the root certificate, and saves and deploys any new root configuration in one database
 * transaction. It then creates, replaces or keeps the single lobby certificate, and finally pushes
 * the device list. The root certificate is read once from the current configuration and passed
 * down to both printing and child certificate generation. Changes are sent to the remote API and
 * stored in the local repository.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Certificates;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.Certificates;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Core.Library;

namespace DorviLia.SetupTools.Commands
{
    public class LobbyAutoAdmitCertificateUploadCommand : ISetupCommand
    {
        /// <summary>
        /// Default for --cloudenvironment, and one of the three values IsValidCloudEnvironment
        /// accepts.
        /// </summary>
        private const string DefaultCloudEnvironment = "GRAPH";

        private readonly CertificateGenerator _certificateGenerator;
        private readonly ILobbyCertificateRepo _lobbyCertificateRepo;
        private readonly IConnectApiClient _connectApiClient;
        private readonly ICredentialsManager _credentialsManager;
        private readonly IConfigReader _configReader;
        private readonly IDbHandlerConfigV1 _configDbHandler;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly ISuiteCloudHelper _suiteCloudHelper;
        public LobbyAutoAdmitCertificateUploadCommand(CertificateGenerator certificateGenerator, ILobbyCertificateRepo lobbyCertificateRepo, IConnectApiClient connectApiClient, ICredentialsManager credentialsManager, IConfigReader configReader, IDbHandlerConfigV1 configDbHandler, IDbConnectionFactory dbConnectionFactory, ISuiteCloudHelper suiteCloudHelper)
        {
            _certificateGenerator = certificateGenerator;
            _lobbyCertificateRepo = lobbyCertificateRepo;
            _connectApiClient = connectApiClient;
            _credentialsManager = credentialsManager;
            _configReader = configReader;
            _configDbHandler = configDbHandler;
            _dbConnectionFactory = dbConnectionFactory;
            _suiteCloudHelper = suiteCloudHelper;
        }

        public async Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            // This check runs before the help check, so a cloud installation gets this message
            // even when help is requested.
            if (_suiteCloudHelper.IsInSuiteCloud())
            {
                Console.WriteLine("This command is not available in a cloud installation");
                return false;
            }

            if (isHelp)
            {
                Console.WriteLine("This command will generate a certificate and upload it to CONNECT to be used for authenticating Lobby Auto Admit in a Microsoft Teams meeting. " +
                                  "If no root certificate already exists in the database, this will also be generated.\n" +
                                  "  --upn=<upn>                : The User Principal Name to use for this certificate (required the first time, then optional)\n" +
                                  "  --cloudenvironment=<value> : GRAPH, US_GOV_L4_GRAPH, or US_GOV_L5_DOD_GRAPH (optional, default: GRAPH)\n" +
                                  "  --print-root-cert=true     : Print the previously generated root certificate (optional)");
                return true;
            }
            
            arguments.TryGetValue("upn", out string? upn);
            // Only the first row is ever used later. An empty list is what makes --upn mandatory
            // on the first run.
            List<LobbyCertificateRow> lobbyCerts = await _lobbyCertificateRepo.GetAll(null);
            // When at least one certificate row exists, the UPN may be omitted. In that case no
            // new lobby certificate is made and only the device update runs.
            if (!lobbyCerts.Any() && string.IsNullOrEmpty(upn))
            {
                Console.WriteLine("Missing argument --upn");
                return false;
            }

            arguments.TryGetValue("cloudenvironment", out string? cloudEnvironmentInput);

            // A missing, empty or whitespace value falls back to the default. Any other value is
            // kept as typed and must then match exactly.
            string cloudEnvironment = string.IsNullOrWhiteSpace(cloudEnvironmentInput) ? DefaultCloudEnvironment : cloudEnvironmentInput;
            if (!IsValidCloudEnvironment(cloudEnvironment))
            {
                Console.WriteLine("Invalid argument --cloudenvironment. Valid values are: GRAPH, US_GOV_L4_GRAPH, US_GOV_L5_DOD_GRAPH");
                return false;
            }

            arguments.TryGetValue("print-root-cert", out var isPrintRootCertArg);
            // A missing or unparseable value leaves printRootCert false. bool.TryParse ignores
            // case, so "True" also enables printing.
            bool.TryParse(isPrintRootCertArg, out bool printRootCert);

            try
            {
                ChangedConfigurationSet currentConfig = _configReader.GetConfigDirect();
                var updatedConfigs = new Dictionary<ConfigIds, string>();
                // A false value here means the Teams certificate is managed by hand, and the tool
                // refuses to touch it.
                if (!currentConfig.GetSingleConfiguration<bool>(ConfigIds.SuiteTeamsCertPublic))
                {
                    Console.WriteLine("Certificate uploading with this tool is not supported when Teams certificate configuration is set to 'Custom'.");
                    return false;
                }

                GeneratedCertificate rootCertificate = await GetOrGenerateRootCertificate(currentConfig, updatedConfigs);
                // GetOrGenerateRootCertificate writes to updatedConfigs only when it creates a new
                // root, so a non-empty dictionary means "root was just generated".
                var rootCertificateWasGenerated = updatedConfigs.Any();
                LobbyCertificateRow? existingLobbyCert = lobbyCerts.FirstOrDefault();
                // A new lobby certificate is needed only when a UPN was given and differs from the
                // stored one. Example: stored "a@x", --upn=b@x gives true; --upn=a@x or no --upn
                // gives false.
                var shouldGenerateNewLobbyCert = !string.IsNullOrEmpty(upn) && existingLobbyCert != null && existingLobbyCert.UserPrincipalName != upn;
                // A new root with an existing lobby certificate means the stored lobby certificate
                // cannot descend from this root. The run stops before the new root is saved, so
                // that root is discarded.
                if (rootCertificateWasGenerated && existingLobbyCert != null)
                {
                    Console.WriteLine("Database contains lobby auto admit certificate but no root certificate, manual clean up required");
                    return false;
                }

                if (updatedConfigs.Any())
                {
                    // The root is committed before any lobby certificate work. A later failure
                    // leaves the new root saved.
                    await SaveAndDeployConfig(updatedConfigs);
                }

                // The root is printed whenever it is new or the lobby certificate changes, so the
                // operator can upload it. --print-root-cert=true also prints it.
                if (rootCertificateWasGenerated || printRootCert || shouldGenerateNewLobbyCert)
                {
                    PrintRootCertificate(rootCertificate);
                }

                Console.WriteLine();
                if (existingLobbyCert == null)
                {
                    // upn is non-empty here: no rows means the earlier check already required
                    // --upn.
                    await GenerateCertificate(upn!, cloudEnvironment, rootCertificate);
                }
                else if (shouldGenerateNewLobbyCert)
                {
                    Console.WriteLine("Replacing existing certificate for " + existingLobbyCert.UserPrincipalName + " with a new one for " + upn);
                    // The old certificate is removed remotely and locally before the replacement
                    // is created.
                    await DeleteCertificate(existingLobbyCert);
                    await GenerateCertificate(upn!, cloudEnvironment, rootCertificate);
                }

                // This runs on every path that reaches here, including when the certificates were
                // left unchanged.
                await UpdateConnectDevicesWithLobbyAutoAdmit(currentConfig);
            }
            catch (Exception e)
            {
                // Any failure in the steps above ends here with false. Steps already finished,
                // such as a committed root or an uploaded certificate, are not undone.
                Console.WriteLine("Failed to save certificate or device uris. " + e.Message);
                return false;
            }

            return true;
        }

        private async Task DeleteCertificate(LobbyCertificateRow lobbyCertificate)
        {
            Console.WriteLine("Deleting certificate for " + lobbyCertificate.UserPrincipalName + " locally and in CONNECT");
            List<LobbyCertGetRawResponseV1> getCertificateResponses = await _connectApiClient.LobbyCertGetAll();
            // The remote certificate is found by matching its base64 text against the local row.
            // If nothing matches, only the local row is deleted.
            var certificateId = getCertificateResponses.FirstOrDefault(x => x.Certificate == lobbyCertificate.Certificate)?.LobbyCertificateId;
            if (!string.IsNullOrEmpty(certificateId))
            {
                await _connectApiClient.LobbyCertDelete(new LobbyCertDeleteRequestV1 { LobbyCertificateId = certificateId });
            }

            await _lobbyCertificateRepo.Delete(lobbyCertificate.UserPrincipalName);
        }

        private async Task GenerateCertificate(string upn, string cloudEnvironment, GeneratedCertificate rootCertificate)
        {
            Console.WriteLine("Generating certificate for " + upn);
            // The child certificate is built from the root's PFX bytes, the root password and the
            // UPN.
            GeneratedCertificate cert = _certificateGenerator.GenerateCertificate(rootCertificate.CertificatePfx, rootCertificate.Password, upn);
            var certBase64 = Convert.ToBase64String(cert.CertificatePfx);
            // The remote API receives the plain password, and it is called before the local save.
            // If it throws, no local row is written.
            await _connectApiClient.LobbyCertSave(new LobbyCertSaveRequestV1
            {
                Certificate = certBase64,
                CertificatePassword = cert.Password,
                CertificateCloudEnvironment = cloudEnvironment
            });
            // Locally the password is stored encrypted, while the certificate stays as the same
            // base64 text sent remotely. DeleteCertificate relies on that text matching later.
            await _lobbyCertificateRepo.Save(new LobbyCertificateRow()
            {
                Certificate = certBase64,
                CertificatePassword = EncryptionHelper.Encrypt(cert.Password),
                CertificateCloudEnvironment = cloudEnvironment,
                UserPrincipalName = upn
            });
            Console.WriteLine();
            Console.WriteLine("Certificate saved and uploaded to CONNECT");
        }

        private async Task UpdateConnectDevicesWithLobbyAutoAdmit(ChangedConfigurationSet currentConfig)
        {
            // Only enabled video systems are considered, and the filter is applied each time the
            // query below enumerates it.
            var videoSystems = currentConfig.GetSingleConfiguration<List<VideoSystemViewModel>>(ConfigIds.VideoSystemsConfig).Where(x => x.Enabled);
            // Each enabled room with lobby bypass is paired with every enabled video system. Only
            // pairs whose endpoint belongs to that room and has both a URI and a UniqueId are
            // kept. Example: 2 such rooms and 3 systems give 6 pairs before filtering.
            var enabledVideoEndpointsInLobbyBypassWithUri = currentConfig.GetSingleConfiguration<List<RoomsViewModel>>(ConfigIds.RoomsConfig).Where(x => x.Enabled && x.LobbyBypass)
                .SelectMany(x => videoSystems, (room, endpoint) => new { room, endpoint })
                .Where(x => x.room != null && x.endpoint != null && !string.IsNullOrWhiteSpace(x.endpoint.URI) && !string.IsNullOrEmpty(x.endpoint.UniqueId) && x.endpoint.RoomID == x.room.UniqueId)
                .Select(x => x.endpoint).ToList();

            Console.WriteLine($"Updating CONNECT with {enabledVideoEndpointsInLobbyBypassWithUri.Count} uris to use with lobby auto admit");
            
            // The full list is sent in one request, even when it is empty. UniqueId serves as both
            // the device Id and the video system Id.
            await _connectApiClient.ConfigConnectDevicesSave(new ConnectDevicesSaveRequestV4
            {
                ConnectDevices = enabledVideoEndpointsInLobbyBypassWithUri.Select(videoSystem => new ConnectDevice
                {
                    Id = videoSystem.UniqueId,
                    SuiteVideoSystemId = videoSystem.UniqueId,
                    SipUri = videoSystem.URI,
                    LobbyAutoAdmit = true
                }).ToList()
            });
        }

        private void PrintRootCertificate(GeneratedCertificate rootCertificate)
        {
            // NOSONAR;
            using var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(rootCertificate.CertificatePfx, rootCertificate.Password, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.DefaultKeySet);
            var extPem = cert.ExportCertificatePem();
            
            Console.WriteLine("This is your root certificate:");
            Console.WriteLine("  - Subject: " + cert.Subject);
            Console.WriteLine("  - Issuer: " + cert.Issuer);
            Console.WriteLine($"  - Valid from: {cert.NotBefore}");
            Console.WriteLine($"  - Valid to: {cert.NotAfter}");
            Console.WriteLine("");
            Console.WriteLine("This should be saved to a file and uploaded to Microsoft Entra (only need to do this once):");
            Console.WriteLine(extPem);
        }

        private async Task<GeneratedCertificate> GetOrGenerateRootCertificate(ChangedConfigurationSet currentConfig, Dictionary<ConfigIds, string> updatedConfigs)
        {
            // Both values are stored encrypted. An empty PFX value is the sign that no root
            // certificate exists yet.
            var rootCertificatePfx = currentConfig.GetSingleConfiguration<string>(ConfigIds.SuiteTeamsCertPfx);
            var rootCertificatePassword = currentConfig.GetSingleConfiguration<string>(ConfigIds.SuiteTeamsCertPfxPassword);

            if (string.IsNullOrEmpty(rootCertificatePfx))
            {
                Console.WriteLine("Generating new root certificate");
                // We only ask Connect for tenant details if we have to generate the root certificate - means it only needs the certificate when uploading the first time
                string? certBase = await GetCompactTenantId();
                
                // The base passed in is the compact tenant id or the raw tenant id, and it can be
                // null when no credentials exist.
                GeneratedCertificate renerateRootCertificate = _certificateGenerator.GenerateRootCA(certBase);  // NOSONAR - disable warning about us not checking the requesting domain parameter
                // Each value is encrypted, then JSON-serialized before it goes into the config
                // table. The PFX is base64-encoded before encryption.
                updatedConfigs[ConfigIds.SuiteTeamsCertPfx] = Newtonsoft.Json.JsonConvert.SerializeObject(EncryptionHelper.Encrypt(Convert.ToBase64String(renerateRootCertificate.CertificatePfx)));
                updatedConfigs[ConfigIds.SuiteTeamsCertPfxPassword] = Newtonsoft.Json.JsonConvert.SerializeObject(EncryptionHelper.Encrypt(renerateRootCertificate.Password));
                // The flag is set to true so the check in Execute keeps passing on later runs.
                updatedConfigs[ConfigIds.SuiteTeamsCertPublic] = Newtonsoft.Json.JsonConvert.SerializeObject(true);
                return renerateRootCertificate;
            }

            return new GeneratedCertificate
            {
                CertificatePfx = Convert.FromBase64String(EncryptionHelper.tryDecrypt(rootCertificatePfx)!),
                Password = EncryptionHelper.tryDecrypt(rootCertificatePassword)
            };
        }

        private string? GetTenantId()
        {
            // Uses the tenant of the first stored credential, or null when there are none.
            return _credentialsManager.GetAllPapiCredentials().FirstOrDefault()?.TenantId;
        }

        private async Task<string?> GetCompactTenantId()
        {
            var tenantId = GetTenantId();
            TenantInfoGetResponseV4 tenantResponse = await _connectApiClient.ConfigTenantInfoGet(new TenantInfoGetRequestV4
            {
                TenantId = tenantId
            });
            // Prefers the compact tenant id of the first dial URI of type "AUTO". Without one, it
            // falls back to the raw tenant id.
            return tenantResponse.GoDialUris.FirstOrDefault(x => x.Type == "AUTO")?.CompactTenantId ?? tenantId;
        }

        private async Task SaveAndDeployConfig(Dictionary<ConfigIds, string> updatedConfigs)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // Both the config update and the deployment run in one transaction. Commit happens
            // only after both succeed, so if either throws, nothing is committed.
            db.Open();
            using IDbTransaction transaction = db.BeginTransaction();
            await _configDbHandler.UpdateConfigs(updatedConfigs.Select(x => new Config.Library.Models.DatabaseModels.Config
            {
                ConfigId = (int)x.Key, Value = x.Value, DataFreshness = DateTime.UtcNow
            }).ToList(), transaction);
            await _configDbHandler.DeployConfiguration("Generated root certificate with CLI", transaction);
            transaction.Commit();
        }

        private static bool IsValidCloudEnvironment(string cloudEnvironment)
        {
            // The comparison is ordinal and therefore case-sensitive, so "graph" is rejected.
            return string.Equals(cloudEnvironment, DefaultCloudEnvironment, StringComparison.Ordinal)
                || string.Equals(cloudEnvironment, "US_GOV_L4_GRAPH", StringComparison.Ordinal)
                || string.Equals(cloudEnvironment, "US_GOV_L5_DOD_GRAPH", StringComparison.Ordinal);
        }
    }
}
