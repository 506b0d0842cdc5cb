/*
 * Checks the current license in a fixed order (validity, SUITE option, room count) and records the
 * outcome in the shared heartbeat cache that the caller passes in. A failed check first stores a
 * LicenseInfo with IsValid false and then throws, so the cache shows the failure before the
 * exception reaches the caller. Only a call that passes every check stores IsValid true.
 */
using DorviLia.Appliance.Core.Library;

namespace DorviLia.SMS.Library
{
    public class JoinLicenseValidator
    {
        private readonly ApplicationSettings _appSettings;
        private readonly ILicenseReader _licenseReader;
        private readonly HeartBeatDataCache _heartBeatDataCache;

        public JoinLicenseValidator(ApplicationSettings appSettings, ILicenseReader licenseReader, HeartBeatDataCache heartBeatDataCache)
        {
            _appSettings = appSettings;
            _licenseReader = licenseReader;
            _heartBeatDataCache = heartBeatDataCache;
        }

        public void ValidateLicense()
        {
            var licenseStr = _licenseReader.GetCurrentLicenseString();
            // A missing license string throws here, before the cache is written, so the cache
            // keeps whatever value it already held.
            if (string.IsNullOrEmpty(licenseStr))
                throw new Exception("Missing license!");
            // The license object is read separately from its string. The null-conditional reads
            // below let a cache entry be built even when this object is null, leaving both expiry
            // dates null.
            var license = _licenseReader.GetCurrentLicense();

            if (!_licenseReader.IsValid(license))
            {
                _heartBeatDataCache.LicenseInfo = new DorviLia.Core.Library.LicenseInfo
                {
                    IsValid = false,
                    License = licenseStr,
                    LastValidation = DateTime.UtcNow,
                    ContractExpiresAt = license?.ContractExpireAt,
                    LicenseExpiresAt = license?.ExpireAt
                };
                throw new Exception("License invalid! Contact www.vendor.example for a valid license!");
            }

            //check suite
            if (!_licenseReader.HasSuiteOption(license))
            {
                _heartBeatDataCache.LicenseInfo = new DorviLia.Core.Library.LicenseInfo
                {
                    IsValid = false,
                    License = licenseStr,
                    LastValidation = DateTime.UtcNow,
                    ContractExpiresAt = license?.ContractExpireAt,
                    LicenseExpiresAt = license?.ExpireAt
                };
                throw new Exception("No SUITE option in license");
            }

            //check number of rooms
            if (_appSettings.endpoints.Where(x => x.isIVRresourcesAccount == false && x.isOneTimeVMRresourcesAccount == false && x.isJoinByIdCalendar == false).Count() > _licenseReader.GetMaxNumberOfEndpoints(license))
            {
                // Only ordinary rooms count toward the limit: endpoints flagged as IVR resources
                // accounts, one-time VMR resources accounts or join-by-id calendars are excluded.
                // For example, 5 endpoints with one IVR account count as 4, which fails only when
                // the license maximum is 3 or lower.
                _heartBeatDataCache.LicenseInfo = new DorviLia.Core.Library.LicenseInfo
                {
                    IsValid = false,
                    License = licenseStr,
                    LastValidation = DateTime.UtcNow,
                    ContractExpiresAt = license?.ContractExpireAt,
                    LicenseExpiresAt = license?.ExpireAt
                };
                throw new Exception("You have added more rooms than your license supports. Contact www.vendor.example for a valid license!");
            }

            // This is reached only when all checks pass. LastValidation is refreshed on every
            // successful call.
            _heartBeatDataCache.LicenseInfo = new DorviLia.Core.Library.LicenseInfo
            {
                IsValid = true,
                License = licenseStr,
                LastValidation = DateTime.UtcNow,
                ContractExpiresAt = license?.ContractExpireAt,
                LicenseExpiresAt = license?.ExpireAt
            };
        }
    }
}
