/*
 * Authorization requirement that carries a license-validity flag, set in the constructor, for a
 * handler to read.
 */
using Microsoft.AspNetCore.Authorization;

namespace DorviLia.ConferenceControl.Authorization
{
    public class LicenseRequirement : IAuthorizationRequirement
    {
        public bool LicenseIsValid;

        public LicenseRequirement(bool licenseIsValid)
        {
            LicenseIsValid = licenseIsValid;
        }
    }
}
