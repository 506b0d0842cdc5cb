/*
 * Client for a licensing web API. It builds a machine ID and a domain-based cluster key, posts
 * license requests, renewals and usage reports as JSON with an API-key header, and parses license
 * keys locally against this machine's ID. The constructor chooses the machine ID source once: an
 * environment override, a Windows UUID reader or a MAC reader. Requests and parsing both use that
 * source, so a key only parses where the same ID is reported. Each request reads ApiKey fresh, so
 * SetApiKey takes effect on the next call.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.REST;
using DorviLia.DalroTra.BusinessLogic;
using DorviLia.DalroTra.Interfaces;
using DorviLia.DalroTra.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DorviLia.DalroTra.Client
{
    public sealed class GatsbyClient
    {
        /// <summary>
        /// Name of the environment variable that, when set to non-blank text, replaces any
        /// hardware-derived machine ID.
        /// </summary>
        public const string LICENSE_MACHINEID = "LICENSE_MACHINEID";
        private IMachineId MachineIdGenerator;
        private readonly RestClient Rest;
        private Uri ApiUrl;
        private string ApiKey;
        private readonly ILogger _logger;
        private GatsbyLicenseParser GatsbyLicenseParser;

        /// <summary>
        /// The environment override is checked first. Otherwise Linux and FreeBSD use the MAC
        /// address and Windows uses the motherboard UUID. Server, SynergySMS and any other value
        /// throw.
        /// </summary>
        public static IMachineId GetCurrentMachineIdGenerator(Enums.Platforms osplatform)
        {
            var envOverride = Environment.GetEnvironmentVariable(LICENSE_MACHINEID);
            if (!string.IsNullOrWhiteSpace(envOverride))
            {
                return new OverriddenMachineId(envOverride);
            }
            else
            {
                IMachineId machineId;
                switch (osplatform)
                {
                    case Enums.Platforms.FREEBSD:
                        machineId = new CSharpMacAddressID();
                        break;
                    case Enums.Platforms.LINUX:
                        machineId = new CSharpMacAddressID();
                        break;
                    case Enums.Platforms.WINDOWS:
                        machineId = new WindowsMotherboardID();
                        break;
                    default:
                        throw new Exception($"Platform type {osplatform} not supported!!!");
                }
                return machineId;
            }
        }

        /// <summary>
        /// Same order as the overload above, but the OS is detected at runtime, and every
        /// non-Windows OS uses the MAC address reader.
        /// </summary>
        public static IMachineId GetCurrentMachineIdGenerator()
        {
            var envOverride = Environment.GetEnvironmentVariable(LICENSE_MACHINEID);
            if (!string.IsNullOrWhiteSpace(envOverride))
            {
                return new OverriddenMachineId(envOverride);
            }
            else
            {
                IMachineId machineId;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    machineId = new WindowsMotherboardID();
                }
                else
                {
                    machineId = new CSharpMacAddressID();
                }
                return machineId;
            }
        }

        /// <summary>
        /// Hashes the domain string with SHA-384 into 96 uppercase hex characters that tie a
        /// license to a set of domains. A null or empty string yields "1" instead.
        /// </summary>
        public string GetClusterKeyFromDomains(string domains)
        {
            if (string.IsNullOrEmpty(domains))
            {
                _logger.JalviviaDebug(@"No rooms configured, not generating cluster key");
                return "1";
            }

            StringBuilder sb = new StringBuilder();
            using (var hash = SHA384.Create())
            {
                //Note: Never change this, if changes also the license format needs to be changed!!!
                Byte[] result = hash.ComputeHash(Encoding.UTF8.GetBytes(domains));
                // "X2" writes two uppercase hex digits per byte, so byte 10 becomes "0A" and the
                // 48 hash bytes give 96 characters.
                foreach (Byte b in result)
                {
                    sb.Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }

        public GatsbyClient(Uri apiurl, string apikey, ILogger logger, bool suppresslog = false, bool logApiRequests = true)
        {
            // Request logging is turned off when suppresslog is set or logApiRequests is false.
            Rest = new RestClient(logger, 15000, suppresslog || !logApiRequests);
            ApiUrl = apiurl;
            ApiKey = apikey;
            _logger = logger;
            // Uses runtime OS detection, not the Platforms overload, so the environment override
            // or the Windows check alone decides the source.
            MachineIdGenerator = GetCurrentMachineIdGenerator();
            GatsbyLicenseParser = new GatsbyLicenseParser(logger);
        }

        public string GetMachineId()
        {
            return MachineIdGenerator.FindSystemID();
        }

        public void SetApiKey(string apikey)
        {
            ApiKey = apikey;
        }

        /// <summary>
        /// Every API call builds its header here, so a missing key is logged and throws before any
        /// network traffic.
        /// </summary>
        Dictionary<string, string> BuildAuthenticationHeader(string apikey)
        {
            if (string.IsNullOrEmpty(apikey))
            {
                _logger.JalviviaError("Missing API KEY, can't request new license");
                throw new Exception("Missing API KEY, can't request new license");
            }
            return new Dictionary<string, string>{
                { "synskyapikey", apikey }
            };
        }

        /// <summary>
        /// Sends this machine's ID, the cluster key and product details to "requestlicense". The
        /// returned object always carries the HTTP status code, while its other fields stay at
        /// their defaults when the call fails.
        /// </summary>
        public RequestLicenseResponseV2 RequestLicenseV3(int keyversion, string domains, DorviLia.DalroTra.Enums.ProductTypeIDs prodid, string softwareVersion, Dictionary<string, string> licenseUsage = null, bool includeBeta = false, WebProxy proxy = null)
        {
            var header = BuildAuthenticationHeader(ApiKey);
            var data = JsonConvert.SerializeObject(new RequestLicenseRequestV3
            {
                KeyVersion = keyversion,
                MachineId = GetMachineId(),
                ClusterKey = GetClusterKeyFromDomains(domains),
                ProductTypeId = prodid,
                SoftwareVersion = softwareVersion,
                IncludeBeta = includeBeta,
                LicenseUsage = licenseUsage
            });
            // Uri(base, relative) resolves like a browser link, so ApiUrl needs a trailing slash
            // or its last path segment is replaced.
            var response = Rest.Post(new Uri(ApiUrl, "requestlicense"), null, null, data, "application/json", header, proxy);
            RequestLicenseResponseV2 responseV2 = new RequestLicenseResponseV2();
            if (response.IsSuccess)
            {
                responseV2 = JsonConvert.DeserializeObject<RequestLicenseResponseV2>(response.Body);
                // When both lists are null the body is taken as the older response shape. It is
                // re-read as RequestLicenseResponse, and its single latest release and beta are
                // moved into the list form.
                if (responseV2.UpgradeInfo.Releases == null && responseV2.UpgradeInfo.Betas == null)
                {
                    //Old version of the service, dont break old software
                    var tempresponse = JsonConvert.DeserializeObject<RequestLicenseResponse>(response.Body);
                    responseV2.LicenseKey = tempresponse.LicenseKey;
                    responseV2.UpgradeInfo = new UpgradeInfoV2()
                    {
                        ProductType = responseV2.UpgradeInfo.ProductType,
                        Releases = new List<VersionInfo>(),
                        Betas = new List<VersionInfo>(),
                    };
                    // softwareVersion must parse as System.Version, such as "2.0.5", or this
                    // throws. A release or beta is added only if strictly newer: "2.1.0" is added
                    // for a running "2.0.5", while "2.0.5" is not.
                    Version sv = new Version(softwareVersion);
                    if (!string.IsNullOrEmpty(tempresponse.UpgradeInfo?.LatestRelease?.Version))
                    {
                        if (new Version(tempresponse.UpgradeInfo?.LatestRelease?.Version) > sv)
                        {
                            responseV2.UpgradeInfo.Releases.Add(tempresponse.UpgradeInfo.LatestRelease);
                        }
                    }
                    if (!string.IsNullOrEmpty(tempresponse.UpgradeInfo?.LatestBeta?.Version))
                    {
                        if (new Version(tempresponse.UpgradeInfo?.LatestBeta?.Version) > sv)
                        {
                            responseV2.UpgradeInfo.Betas.Add(tempresponse.UpgradeInfo.LatestBeta);
                        }
                    }
                }
            }
            responseV2.StatusCode = response.ResponseCode;
            return responseV2;
        }

        /// <summary>
        /// Posts the reports to "usagereports". Only the status code is returned, and the body is
        /// ignored.
        /// </summary>
        public UsageReportResponse SendUsageReports(List<UsageReportItem> usageReports, WebProxy proxy = null)
        {
            var header = BuildAuthenticationHeader(ApiKey);
            var data = JsonConvert.SerializeObject(new UsageReportRequest()
            {
                UsageReports = usageReports,
            });
            var response = Rest.Post(new Uri(ApiUrl, "usagereports"), null, null, data, "application/json", header, proxy);
            UsageReportResponse ret = new UsageReportResponse();
            ret.StatusCode = response.ResponseCode;
            return ret;
        }

        /// <summary>
        /// Posts the existing key, version and usage to "renewlicense". The body is deserialized
        /// only on success, and the status code and error message are copied over in every case.
        /// </summary>
        public RenewLicenseResponse RenewLicense(string licensekey, string softwareVersion, Dictionary<string, string> licenseusagedata, WebProxy proxy = null)
        {
            var header = BuildAuthenticationHeader(ApiKey);
            var data = JsonConvert.SerializeObject(new RenewLicenseRequest
            {
                LicenseKey = licensekey,
                SoftwareVersion = softwareVersion,
                LicenseUsage = licenseusagedata,
            });

            var response = Rest.Post(new Uri(ApiUrl, "renewlicense"), null, null, data, "application/json", header, proxy);
            RenewLicenseResponse ret = new RenewLicenseResponse();
            if (response.IsSuccess)
            {
                ret = JsonConvert.DeserializeObject<RenewLicenseResponse>(response.Body);
            }
            ret.StatusCode = response.ResponseCode;
            ret.ErrorMessage = response.ErrorMessage;

            return ret;
        }

        /// <summary>
        /// A license is valid only while its expiry is later than the current UTC time, and null is
        /// invalid.
        /// </summary>
        public bool IsValid(DorviLiaLicense license)
        {
            if (license == null)
            {
                return false;
            }
            return license.ExpireAt > DateTime.UtcNow;
        }

        /// <summary>
        /// ValidateExistingLicense must be used for a license retreived from disk
        /// </summary>
        public bool ValidateExistingLicense(string licensekey)
        {
            // Any parsing exception is logged and reported as invalid instead of being thrown. A
            // null result from the parser also ends up false through IsValid.
            try
            {
                var license = ParseLicense(licensekey);
                return IsValid(license);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Problem parsing license");
                return false;
            }
        }

        public DorviLiaLicense ParseLicense(string licensekey)
        {
            // If this client's ID source returns empty, the parser looks up a machine ID on its
            // own.
            return GatsbyLicenseParser.ParseLicense(licensekey, MachineIdGenerator?.FindSystemID());
        }

        /// <summary>
        /// ID source that returns the string it was built with, so LICENSE_MACHINEID can pin the
        /// machine ID.
        /// </summary>
        public class OverriddenMachineId : IMachineId
        {
            string _machineId;
            public OverriddenMachineId(string overriddenMachineid)
            {
                _machineId = overriddenMachineid;
            }
            public string FindSystemID()
            {
                return _machineId;
            }
        }
    }
}
