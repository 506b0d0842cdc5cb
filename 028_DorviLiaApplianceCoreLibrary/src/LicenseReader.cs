/*
 * Keeps the current license and its raw key in memory, loads them from the license repository for
 * this machine's id, and reloads at most once every ten minutes when the license is asked for.
 * Most getters without an argument refresh that cache first, then call the overload that takes a
 * license; those overloads read named entries from the license's Options. When the repository has
 * no license for this machine, the newest stored license and the machine id it was stored with are
 * parsed instead. SetLicense injects a license and restarts the reload timer.
 * ConvertToLicenseObject copies the extracted options into a SynergyLicense.
 */
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.DalroTra.Client;
using DorviLia.DalroTra.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library
{
    public class LicenseReader : ILicenseReader
    {
        private readonly ILogger<LicenseReader> _logger;
        private readonly LicenseRepository _licenseRepository;
        private readonly GatsbyLicenseParser _licenseParser;
        /// <summary>
        /// Computed once in the constructor and passed to every repository lookup; the
        /// parameterless constructor leaves it null.
        /// </summary>
        private readonly string? _machineid;
        /// <summary>
        /// Written together with _lastLoadedLicense by LoadLicense(string) and SetLicense, so both
        /// always describe the same license.
        /// </summary>
        private string? _rawLicense;
        private DorviLiaLicense? _lastLoadedLicense;
        /// <summary>
        /// MinValue makes the first refresh check stale, because MinValue plus ten minutes is
        /// earlier than any real current time.
        /// </summary>
        private DateTime _lastLicenseRead = DateTime.MinValue;
        /// <summary>
        /// A license read at 12:00 is reused until 12:10; the first refreshing call after that goes
        /// back to the repository.
        /// </summary>
        private TimeSpan _licenseReloadInterval = TimeSpan.FromMinutes(10);


        public LicenseReader(LicenseRepository licenseRepository, ILogger<LicenseReader> logger)
        {
            _licenseRepository = licenseRepository;
            _logger = logger;
            _licenseParser = new GatsbyLicenseParser(_logger);
            _machineid = GatsbyClient.GetCurrentMachineIdGenerator().FindSystemID();
        }


        /// <summary>
        /// Starts with an empty DorviLiaLicense and sets no repository, parser or machine id.
        /// </summary>
        public LicenseReader()
        {
            _lastLoadedLicense = new DorviLiaLicense();
        }

        /// <summary>
        /// Stamping the read time makes the refreshing getters keep this license for the full
        /// interval instead of reloading from the repository; a null license leaves a null raw key.
        /// </summary>
        public void SetLicense(DorviLiaLicense license)
        {
            _lastLoadedLicense = license;
            _rawLicense = license?.Key;
            _lastLicenseRead = DateTime.UtcNow;
        }


        public string? GetCurrentLicenseString()
        {
            LoadLicenseIfNeeded();
            return _rawLicense;
        }

        public async Task<DorviLiaLicense> GetCurrentLicenseAsync()
        {
            await LoadLicenseIfNeededAsync();
            return _lastLoadedLicense!;
        }

        public DorviLiaLicense GetCurrentLicense()
        {
            LoadLicenseIfNeeded();
            return _lastLoadedLicense!;
        }

        /// <summary>
        /// The only test is that ExpireAt is strictly later than the current UTC time.
        /// </summary>
        public bool IsValid(DorviLiaLicense license)
        {
            if (license == null)
                return false;
            return license.ExpireAt > DateTime.UtcNow;
        }


        public bool IsValid()
        {
            LoadLicenseIfNeeded();
            return IsValid(_lastLoadedLicense!);
        }

        /// <summary>
        /// Returns 0 when JOIN_Endpoints is missing, blank or not an integer: "25" gives 25 and
        /// "abc" gives 0.
        /// </summary>
        public int GetMaxNumberOfEndpoints(DorviLiaLicense license)
        {
            if (license?.Options?.OptionsData != null)
            {
                if (license.Options.OptionsData.TryGetValue("JOIN_Endpoints", out string? optional))
                {
                    if (!string.IsNullOrWhiteSpace(optional) && int.TryParse(optional, out int number))
                    {
                        return number;
                    }
                }
            }
            return 0;
        }




        /// <summary>
        /// Returns the raw SUITE_REGISTRAR value, or an empty string when the key is absent.
        /// </summary>
        public string GetSuiteRegistrar(DorviLiaLicense license)
        {
            if (license?.Options.OptionsData != null)
            {
                if (license.Options.OptionsData.TryGetValue("SUITE_REGISTRAR", out string? optional))
                {
                    return optional;
                }
                
            }
            return "";
        }

        /// <summary>
        /// Answered by Options.GetBool for SUITE_GATEWAYTYPE, not by the FC entry that GetFcOption
        /// reads.
        /// </summary>
        public bool HasFCOption(DorviLiaLicense license)
        {
            if (license == null)
                return false;
            return license.Options.GetBool("SUITE_GATEWAYTYPE");
        }

        public bool HasFCOption()
        {
            LoadLicenseIfNeeded();
            return HasFCOption(_lastLoadedLicense!);
        }

        /// <summary>
        /// Only the presence of the key counts, so an entry with any value, even "false", returns
        /// true.
        /// </summary>
        public bool IsGatewayProvider(DorviLiaLicense license)
        {
            if (license == null)
                return false;
            return license.Options.OptionsData.ContainsKey("SUITE_GATEWAYPROVIDER");
        }

        private bool IsSelfhostedConnect(DorviLiaLicense license)
        {
            if (license != null)
            {
                // Reads the cached license; the only caller passes that same cached license.
                var gatewayType = _lastLoadedLicense!.Options.GetValue("GATEWAY_TYPE"); /// Optional value, only connect licenses has it
                if (gatewayType != null && gatewayType.ToLower() == "self-hosted")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Returns the raw GATEWAY_TYPE value, or an empty string when the key is absent.
        /// </summary>
        public string GetGatewayType(DorviLiaLicense license)
        {
            if (license != null)
            {
                if (license.Options.OptionsData.TryGetValue("GATEWAY_TYPE", out string? optional))
                {
                    return optional;
                }
                
            }
            return "";
        }


        /// <summary>
        /// Uses the cached license without a reload check; GetConnectGatewayType refreshes before
        /// calling this.
        /// </summary>
        public string GetGatewayType()
        {
            return GetGatewayType(_lastLoadedLicense!);
        }

        public List<GatewayCloudUserDetail> GetClouds(DorviLiaLicense license)
        {
            /// Optional value, only connect licenses has it
            if (license != null)
            {
                // The value is a JSON array deserialized with Newtonsoft.Json; malformed JSON
                // throws to the caller, and an absent key gives an empty list.
                var result = license.Options.OptionsData.TryGetValue("GATEWAY_CLOUDS", out string? JsonClouds);

                if (result)
                    return JsonConvert.DeserializeObject<List<GatewayCloudUserDetail>>(JsonClouds!)!;
            }
            
            return new List<GatewayCloudUserDetail>();
        }


        public List<GatewayCloudUserDetail> GetClouds()
        {
            LoadLicenseIfNeeded();
            return GetClouds(_lastLoadedLicense!);
        }

        public SynergyCloudSecurity? GetCloudSecurity(DorviLiaLicense license)
        {
            if (license != null)
            {
                // Returns null when GATEWAY_SECURITY is absent; otherwise the JSON is deserialized
                // as is.
                if (license.Options.OptionsData.TryGetValue("GATEWAY_SECURITY", out string? securityJson)) // Optional
                {
                    return JsonConvert.DeserializeObject<SynergyCloudSecurity>(securityJson!);
                }
            }
            return null;
        }


        public SynergyCloudSecurity? GetCloudSecurity()
        {
            LoadLicenseIfNeeded();
            return GetCloudSecurity(_lastLoadedLicense!);
        }

        public bool GetFcOption(DorviLiaLicense license)
        {
            if (license != null)
            {
                bool fcLicense = false;
                if (license.Options.OptionsData.TryGetValue("FC", out string? fcLicenseOption))
                {
                    // Only "true" in any letter case counts: "True" gives true, while "1" or "yes"
                    // give false.
                    fcLicense = fcLicenseOption?.ToLower() == "true";
                }
                return fcLicense;
            }
            return false;
        }


        public bool GetFcOption()
        {
            LoadLicenseIfNeeded();
            return GetFcOption(_lastLoadedLicense!);
        }

        public bool GetSuiteCcw(DorviLiaLicense license)
        {
            if (license != null)
            {
                var result = license.Options.OptionsData.TryGetValue("SUITE_CCW", out var JsonClouds);
                // SUITE_CCW follows the same rule as FC: only a case-insensitive "true" gives
                // true.
                return (result == true && JsonClouds!.ToLower() == "true");
            }
            return false;
        }


        public bool GetSuiteCcw()
        {
            LoadLicenseIfNeeded();
            return GetSuiteCcw(_lastLoadedLicense!);
        }

        public ConnectGatewayType GetConnectGatewayType()
        {
            LoadLicenseIfNeeded();
            // "Self-Hosted" maps to ConnectSelfHosted, any other non-empty value maps to
            // ConnectServiceProvider, and a missing or empty value maps to NONE.
            string? type = GetGatewayType();
            if (!String.IsNullOrEmpty(type))
            {
                if (type.ToLower() == "self-hosted")
                {
                    return ConnectGatewayType.ConnectSelfHosted;
                }
                else
                    return ConnectGatewayType.ConnectServiceProvider;
            }
            return ConnectGatewayType.NONE;
        }


        public bool IsConnecthostEnvironment()
        {
            LoadLicenseIfNeeded();
            if (_lastLoadedLicense != null)
            {
                // Either the gateway provider key or a self-hosted gateway type marks a connect
                // host environment.
                if (IsGatewayProvider(_lastLoadedLicense))
                {
                    return true;
                }
                else if (IsSelfhostedConnect(_lastLoadedLicense))
                {
                    return true;
                }
                else
                    return false;

                
            }
            else
                return false;

        }


        private async Task LoadLicenseIfNeededAsync()
        {
            // The comparison is strict, so a license read exactly one interval ago is still
            // reused.
            if ((_lastLicenseRead + _licenseReloadInterval) < DateTime.UtcNow)
            {
                await LoadLicenseAsync();
            }
        }

        private void LoadLicenseIfNeeded()
        {
            if ((_lastLicenseRead + _licenseReloadInterval) < DateTime.UtcNow)
            {
                LoadLicense();
            }
        }


        private async Task LoadLicenseAsync()
        {
            var license = await _licenseRepository.GetCurrentLicenseAsync(_machineid);
            LoadLicense(license);
        }

        private void LoadLicense()
        {
            var license = _licenseRepository.GetCurrentLicense(_machineid);
            LoadLicense(license);
        }

        /// <summary>
        /// Both the synchronous and the asynchronous load paths end here, so the fallback and
        /// parsing rules are shared.
        /// </summary>
        private void LoadLicense(string? license)
        {
            var machineId = _machineid;
            // The newest license is parsed with the machine id it was stored under, not this
            // machine's id.
            if (string.IsNullOrEmpty(license))
            {
                (var _licens, var _machineId) = _licenseRepository.GetNewestLicense();
                license = _licens;
                machineId = _machineId;
            }
            // If no license is found at all, the state and the read time stay unchanged, so every
            // later refreshing call queries the repository again.
            if (!string.IsNullOrEmpty(license))
            {
                // The parse runs before any field is assigned, so an exception from ParseLicense
                // leaves the previous license, raw key and read time in place.
                _lastLoadedLicense = _licenseParser.ParseLicense(license, machineId!);
                _rawLicense = license;
                _lastLicenseRead = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Reloads regardless of the interval and restarts the reload timer when a license is
        /// found.
        /// </summary>
        public void ForceReReadFromDatabase()
        {
            LoadLicense();
        }

        public bool HasSuiteOption(DorviLiaLicense license)
        {
            if (license == null)
                return false;
            return license.Options.GetBool("SUITE");
        }

        public bool HasSuiteOption()
        {
            LoadLicenseIfNeeded();
            return HasSuiteOption(_lastLoadedLicense!);
        }

        /// <summary>
        /// Works on the license passed in, not on the cached one; FcLicense is filled from
        /// HasFCOption (SUITE_GATEWAYTYPE), not from GetFcOption.
        /// </summary>
        public void ConvertToLicenseObject(DorviLiaLicense parsedLicense, ref SynergyLicense license)
        {
            license.NumberOfVideoSystems = GetMaxNumberOfEndpoints(parsedLicense);
            license.SuiteCcw = GetSuiteCcw(parsedLicense);
            license.GatewayType = GetGatewayType(parsedLicense);
            license.GatewayClouds = GetClouds(parsedLicense);
            license.GatewaySecurity = GetCloudSecurity(parsedLicense);
            license.FcLicense = HasFCOption(parsedLicense);
            license.GatewayProvider = IsGatewayProvider(parsedLicense);
        }

    }
}
