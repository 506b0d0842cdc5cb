/*
 * Carries three settable values: an optional license string, a DorviLiaLicense and an UpgradeInfo.
 */
using DorviLia.DalroTra.Models;

namespace DorviLia.SMS.Library
{
    public class DecryptedLicenseResponse
    {
        public string? LicenseString { get; set; }
        public DorviLiaLicense License { get; set; }
        public UpgradeInfo UpgradeInfo { get; set; }
    }
}
