using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DorviLia.Appliance.Core.Library.Helpers
{
    public class FipsHelper : IFipsHelper
    {
        /// <summary>
        /// Static, so one cached result serves every instance for the life of the process.
        /// </summary>
        private static bool? _isFipsEnabled = null;

        public bool IsFipsEnabled()
        {
            // Cache the result for performance
            if (_isFipsEnabled.HasValue)
                return _isFipsEnabled.Value;

            // Windows detection
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows always reports false without further checks.
                _isFipsEnabled = false;
                return false;
            }

            // Linux detection via /proc/sys/crypto/fips_enabled
            try
            {
                string fipsContent = File.ReadAllText("/proc/sys/crypto/fips_enabled")?.Trim();
                // Only an exact "1" after trimming counts as enabled, so "0" or an empty file
                // gives false.
                _isFipsEnabled = fipsContent == "1";
                return _isFipsEnabled.Value;
            }
            catch (Exception)
            {
                // File doesn't exist or can't be read, assume FIPS is disabled
                return false;
            }
        }
    }
}
