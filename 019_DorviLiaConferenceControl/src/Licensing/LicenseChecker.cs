/*
 * Holds the current license and its validity flag, each as a single entry in a concurrent
 * dictionary, so the background license thread can update them while other threads read. The
 * constructor seeds both entries, so reads return invalid and null until a setter runs.
 */
using System.Collections.Concurrent;
using DorviLia.DalroTra.Models;

namespace DorviLia.ConferenceControl.Licensing
{
    public class LicenseChecker
    {
        ConcurrentDictionary<string, bool> LicenseIsValid = new ConcurrentDictionary<string, bool>();
        ConcurrentDictionary<string, DorviLiaLicense> License = new ConcurrentDictionary<string, DorviLiaLicense>();

        public LicenseChecker()
        {
            LicenseIsValid.TryAdd("licenseisvalid", false);
            License.TryAdd("licensekey", null);
        }

        public bool IsLicenseValid()
        {
            // The key always exists after construction, so this read yields the stored flag.
            LicenseIsValid.TryGetValue("licenseisvalid", out bool valid);
            return valid;
        }

        public void SetLicenseValid()
        {
            // Indexer assignment overwrites the seeded entry, so repeated calls are harmless.
            LicenseIsValid["licenseisvalid"] = true;
        }

        public void SetLicenseInvalid()
        {
            LicenseIsValid["licenseisvalid"] = false;
        }

        public DorviLiaLicense GetLicense()
        {
            License.TryGetValue("licensekey", out DorviLiaLicense curLic);
            return curLic;
        }

        public void SetLicense(DorviLiaLicense license)
        {
            License["licensekey"] = license;
        }
    }
}
