/*
 * Exposes one settings endpoint, without the AdminAuthorize attribute the other controllers carry,
 * that returns a ConfigSettingsView built from the configuration, whether the request is local,
 * and whether the license is not valid.
 */
using Microsoft.AspNetCore.Mvc;
using DorviLia.ConferenceControl.Extensions;
using DorviLia.ConferenceControl.Filters;
using DorviLia.ConferenceControl.Licensing;
using DorviLia.ConferenceControl.Models.Config;
using System.Net.Http;

namespace DorviLia.ConferenceControl.Controllers
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
    [Route("api/Settings"), Produces("application/json"), ErrorOnExceptionFilter]
    public class SettingsController : Controller
    {
        private Config Config { get; }
        private LicenseChecker LicenseChecker { get; }

        public SettingsController(Config config, LicenseChecker licenseChecker)
        {
            Config = config;
            LicenseChecker = licenseChecker;
        }

        // GET api/settings/getsettings
        [HttpGet("GetSettings")]
        public ConfigSettingsView GetSettings()
        {
            // The third argument is negated, so it is true when the license is not valid.
            return new ConfigSettingsView(Config, HttpContext.IsLocal(), !LicenseChecker.IsLicenseValid());
        }
    }
}
