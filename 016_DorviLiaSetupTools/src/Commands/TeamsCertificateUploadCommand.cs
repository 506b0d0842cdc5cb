/*
 * Issues a Teams device certificate for one enabled video system from the setup tool, and refuses
 * to run in a cloud installation or when the Teams certificate setting is not public. After
 * checking --uri, --upn and --cloudenvironment, it asks GetOrGenerateRootCertificate for the root,
 * which either reads it from config or generates one and records the new config values in a
 * dictionary that Execute also writes to. A leaf certificate for the UPN is made from that root,
 * registered in CONNECT, and stored locally. Only if that dictionary holds changes at the end does
 * SaveAndDeployConfig write them and deploy the configuration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Certificates;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantInfo.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.Certificates;
using DorviLia.Config.Library.Models.VideoSystems;
using DorviLia.Core.Library;

namespace DorviLia.SetupTools.Commands
{
    /// <summary>
    /// Setup step that gives one video system a Teams device certificate for a UPN, signed by the
    /// root certificate in config (generated when there is none), both locally and in CONNECT. It
    /// mirrors LobbyAutoAdmitCertificateUploadCommand, with the device URI in place of the lobby.
    /// </summary>
    public class TeamsCertificateUploadCommand : ISetupCommand
    {
        /// <summary>
        /// Used when --cloudenvironment is absent or blank, and also one of the three accepted
        /// values.
        /// </summary>
        private const string DefaultCloudEnvironment = "GRAPH";

        private readonly CertificateGenerator _certificateGenerator;
        private readonly IVideoSystemDeviceCertificatesRepo _deviceCertificatesRepo;
        private readonly IConnectApiClient _connectApiClient;
        private readonly ICredentialsManager _credentialsManager;
        private readonly IConfigReader _configReader;
        private readonly IDbHandlerConfigV1 _configDbHandler;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly ISuiteCloudHelper _suiteCloudHelper;
        public TeamsCertificateUploadCommand(CertificateGenerator certificateGenerator, IVideoSystemDeviceCertificatesRepo deviceCertificatesRepo, IConnectApiClient connectApiClient, ICredentialsManager credentialsManager, IConfigReader configReader, IDbHandlerConfigV1 configDbHandler, IDbConnectionFactory dbConnectionFactory, ISuiteCloudHelper suiteCloudHelper)
        {
            _certificateGenerator = certificateGenerator;
            _deviceCertificatesRepo = deviceCertificatesRepo;
            _connectApiClient = connectApiClient;
            _credentialsManager = credentialsManager;
            _configReader = configReader;
            _configDbHandler = configDbHandler;
            _dbConnectionFactory = dbConnectionFactory;
            _suiteCloudHelper = suiteCloudHelper;
        }

        public async Task<bool> Execute(Dictionary<string, string> arguments, bool isHelp)
        {
            // Checked before the help flag, so in a cloud installation even --help prints this
            // refusal and returns false.
            if (_suiteCloudHelper.IsInSuiteCloud())
            {
                Console.WriteLine("This command is not available in a cloud installation");
                return false;
            }

            if (isHelp)
            {
                Console.WriteLine("This command will generate a certificate for a video system and upload it to CONNECT to be used for joining Microsoft Teams meetings. " +
                                  "If no root certificate already exists in the database, this will also be generated.\n" +
                                  "  --uri=<uri>                : The URI of the video system (required)\n" +
                                  "  --upn=<upn>                : The User Principal Name to use for this certificate (required)\n" +
                                  "  --cloudenvironment=<value> : GRAPH, US_GOV_L4_GRAPH, or US_GOV_L5_DOD_GRAPH (optional, default: GRAPH)\n" +
                                  "  --print-root-cert=true     : Print the previously generated root certificate (optional)");
                return true;
            }

            // A key that is present but empty counts as missing; the same rule applies to --upn.
            if (!arguments.TryGetValue("uri", out string? uri) || string.IsNullOrEmpty(uri))
            {
                Console.WriteLine("Missing argument --uri");
                return false;
            }
            if (!arguments.TryGetValue("upn", out string? upn) || string.IsNullOrEmpty(upn))
            {
                Console.WriteLine("Missing argument --upn");
                return false;
            }

            arguments.TryGetValue("cloudenvironment", out string? cloudEnvironmentInput);
            // Null, empty or whitespace-only input falls back to GRAPH. The comparison below is
            // ordinal and case-sensitive, so for example "graph" is rejected rather than mapped.
            string cloudEnvironment = string.IsNullOrWhiteSpace(cloudEnvironmentInput) ? DefaultCloudEnvironment : cloudEnvironmentInput;
            if (cloudEnvironment != DefaultCloudEnvironment && cloudEnvironment != "US_GOV_L4_GRAPH" && cloudEnvironment != "US_GOV_L5_DOD_GRAPH")
            {
                Console.WriteLine("Invalid argument --cloudenvironment. Valid values are: GRAPH, US_GOV_L4_GRAPH, US_GOV_L5_DOD_GRAPH");
                return false;
            }

            arguments.TryGetValue("print-root-cert", out var isPrintRootCertArg);
            // bool.TryParse accepts "true" in any letter case; an absent key or any other text
            // leaves printRootCert false.
            bool.TryParse(isPrintRootCertArg, out bool printRootCert);

            try
            {
                ChangedConfigurationSet currentConfig = _configReader.GetConfigDirect();
                // The tool only handles the public (generated) root setup; when this setting is
                // false, it stops before touching CONNECT or the database.
                if (!currentConfig.GetSingleConfiguration<bool>(ConfigIds.SuiteTeamsCertPublic))
                {
                    Console.WriteLine("Certificate uploading with this tool is not supported when Teams certificate configuration is set to 'Custom'.");
                    return false;
                }

                var videoSystems = currentConfig.GetSingleConfiguration<List<VideoSystemViewModel>>(ConfigIds.VideoSystemsConfig);
                var videoSystem = videoSystems.FirstOrDefault(x => x.Enabled && string.Equals(x.URI, uri, StringComparison.OrdinalIgnoreCase));
                if (videoSystem == null)
                {
                    Console.WriteLine("No enabled video system has the URI " + uri);
                    return false;
                }

                // Collects every config value to persist. It is filled by root generation and by a
                // new CONNECT registration, and is saved only once, at the end.
                var updatedConfigs = new Dictionary<ConfigIds, string>();
                GeneratedCertificate rootCertificate = await GetOrGenerateRootCertificate(currentConfig, updatedConfigs);
                // A non-empty dictionary here can only come from GetOrGenerateRootCertificate, so
                // a newly generated root is always printed, because it has to be uploaded to
                // Entra.
                if (updatedConfigs.Any() || printRootCert)
                {
                    PrintRootCertificate(rootCertificate);
                }

                Console.WriteLine("Generating certificate for " + upn);
                GeneratedCertificate cert = _certificateGenerator.GenerateCertificate(rootCertificate.CertificatePfx, rootCertificate.Password, upn);
                // This one Base64 string is sent to CONNECT and also stored in the local row, so
                // both hold the same certificate bytes.
                var certBase64 = Convert.ToBase64String(cert.CertificatePfx);
                // A video system without a CONNECT registration gets a new one, whose id is kept in
                // its config. Otherwise the registration is replaced in place.
                if (string.IsNullOrEmpty(videoSystem.CertificateId))
                {
                    var saveResponse = await _connectApiClient.DeviceCertSave(new DeviceCertSaveRequestV4
                    {
                        Certificate = certBase64,
                        CertificatePassword = cert.Password,
                        DeviceUri = videoSystem.URI,
                        CertificateCloudEnvironment = cloudEnvironment
                    });
                    // The id returned by CONNECT is kept on the system; the whole list is
                    // reserialised because the setting holds every video system, not only this
                    // one.
                    videoSystem.CertificateId = saveResponse.CertificateId;
                    updatedConfigs[ConfigIds.VideoSystemsConfig] = Newtonsoft.Json.JsonConvert.SerializeObject(videoSystems);
                }
                else
                {
                    await _connectApiClient.DeviceCertUpdate(new DeviceCertUpdateRequestV4
                    {
                        Certificate = certBase64,
                        CertificatePassword = cert.Password,
                        CertificateId = videoSystem.CertificateId,
                        DeviceUri = videoSystem.URI,
                        CertificateCloudEnvironment = cloudEnvironment
                    });
                }

                // The local row keeps the password encrypted with EncryptionHelper, while the
                // CONNECT request above carries it as generated.
                await _deviceCertificatesRepo.Save(new VideoSystemDeviceCertificateRow()
                {
                    VideoSystemId = videoSystem.UniqueId,
                    Certificate = certBase64,
                    CertificatePassword = EncryptionHelper.Encrypt(cert.Password),
                    UserPrincipalName = upn,
                    CertificateCloudEnvironment = cloudEnvironment
                });

                // Config is written only after both the CONNECT call and the local save succeed.
                // If either throws, the catch returns false and neither a new root nor a new
                // certificate id reaches config.
                if (updatedConfigs.Any())
                {
                    await SaveAndDeployConfig(updatedConfigs);
                }
                Console.WriteLine();
                Console.WriteLine("Certificate saved and uploaded to CONNECT");
            }
            catch (Exception e)
            {
                // Every failure from the config reads, the CONNECT calls, the repository and the
                // config save ends here; steps that had already completed are not undone.
                Console.WriteLine("Failed to save certificate. " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the PKCS#12 root with its password only to print the subject, the expiry and the
        /// certificate in PEM form. ExportCertificatePem writes the public certificate, not the
        /// private key.
        /// </summary>
        private void PrintRootCertificate(GeneratedCertificate rootCertificate)
        {
            // NOSONAR;
            using var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(rootCertificate.CertificatePfx, rootCertificate.Password, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.DefaultKeySet);
            Console.WriteLine("This is your root certificate:");
            Console.WriteLine("  - Subject: " + cert.Subject);
            Console.WriteLine($"  - Valid to: {cert.NotAfter}");
            Console.WriteLine("This should be saved to a file and uploaded to Microsoft Entra (only need to do this once):");
            Console.WriteLine(cert.ExportCertificatePem());
        }

        private async Task<GeneratedCertificate> GetOrGenerateRootCertificate(ChangedConfigurationSet currentConfig, Dictionary<ConfigIds, string> updatedConfigs)
        {
            var rootCertificatePfx = currentConfig.GetSingleConfiguration<string>(ConfigIds.SuiteTeamsCertPfx);
            var rootCertificatePassword = currentConfig.GetSingleConfiguration<string>(ConfigIds.SuiteTeamsCertPfxPassword);

            if (string.IsNullOrEmpty(rootCertificatePfx))
            {
                Console.WriteLine("Generating new root certificate");
                // The tenant comes from the first stored provisioning credential; with none,
                // tenantId is null and is still sent in the request.
                var tenantId = _credentialsManager.GetAllPapiCredentials().FirstOrDefault()?.TenantId;
                TenantInfoGetResponseV4 tenantResponse = await _connectApiClient.ConfigTenantInfoGet(new TenantInfoGetRequestV4 { TenantId = tenantId });
                // Prefers the CompactTenantId of the first GoDial URI whose Type is "AUTO". When
                // no such URI exists, or its CompactTenantId is null, the tenant id is used
                // instead.
                string? certBase = tenantResponse.GoDialUris.FirstOrDefault(x => x.Type == "AUTO")?.CompactTenantId ?? tenantId;

                GeneratedCertificate rootCertificate = _certificateGenerator.GenerateRootCA(certBase);  // NOSONAR
                // Config stores the PFX as JSON of the encrypted Base64 text; the read path below
                // reverses this by decrypting and then decoding from Base64.
                updatedConfigs[ConfigIds.SuiteTeamsCertPfx] = Newtonsoft.Json.JsonConvert.SerializeObject(EncryptionHelper.Encrypt(Convert.ToBase64String(rootCertificate.CertificatePfx)));
                updatedConfigs[ConfigIds.SuiteTeamsCertPfxPassword] = Newtonsoft.Json.JsonConvert.SerializeObject(EncryptionHelper.Encrypt(rootCertificate.Password));
                // Marks the setup as public so that the check in Execute passes for this root on
                // later runs.
                updatedConfigs[ConfigIds.SuiteTeamsCertPublic] = Newtonsoft.Json.JsonConvert.SerializeObject(true);
                return rootCertificate;
            }

            // The returned object carries only the PFX bytes and password, which is all
            // GenerateCertificate and PrintRootCertificate read from it.
            return new GeneratedCertificate
            {
                CertificatePfx = Convert.FromBase64String(EncryptionHelper.tryDecrypt(rootCertificatePfx)!),
                Password = EncryptionHelper.tryDecrypt(rootCertificatePassword)
            };
        }

        /// <summary>
        /// The config update and the deploy share one transaction.
        /// </summary>
        private async Task SaveAndDeployConfig(Dictionary<ConfigIds, string> updatedConfigs)
        {
            using IDbConnection db = _dbConnectionFactory.GetDbConnection();
            // The connection must be open before BeginTransaction can start the transaction that
            // both handler calls share.
            db.Open();
            using IDbTransaction transaction = db.BeginTransaction();
            // Each enum key is stored under its integer id, with the freshness stamped in UTC at
            // the time of writing.
            await _configDbHandler.UpdateConfigs(updatedConfigs.Select(x => new Config.Library.Models.DatabaseModels.Config
            {
                ConfigId = (int)x.Key, Value = x.Value, DataFreshness = DateTime.UtcNow
            }).ToList(), transaction);
            await _configDbHandler.DeployConfiguration("Generated Teams certificate with CLI", transaction);
            // If UpdateConfigs or DeployConfiguration throws, Commit is skipped and the
            // transaction is disposed uncommitted.
            transaction.Commit();
        }
    }
}
