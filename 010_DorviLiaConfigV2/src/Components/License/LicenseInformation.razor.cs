/*
 * Shows the current license's expiry and endpoint usage, counting the enabled video systems in the
 * given config. The license is read on first load, after the parent dialog saves a new API key,
 * and after a manual license check. The SUITE_CLOUD environment variable decides which button
 * appears. Off cloud, the configure dialog is offered. On cloud, a check button appears only once
 * the license is loaded and expired. RefreshLicense resets every value to zero or default when no
 * license is found or any error occurs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.Appliance.Core.Library;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Library;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.License
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class LicenseInformation
    {
        private bool _licenseLoaded;
        private bool _isChecking;
        private bool _showConfigureDialog;
        private bool _showLicenseCheckDialog;
        private int _enabledRooms;
        private int _maxNumberOfEndpoints;
        private DateTime _contractExpireAt;
        private string _licenseCheckDialogTitle = "License Status";
        private string _licenseCheckDialogMessage = string.Empty;

        /// <summary>
        /// With no license, _contractExpireAt stays at the default minimum date, so this is true
        /// and a missing license displays as expired.
        /// </summary>
        private bool _expiredLicense => DateTime.UtcNow > _contractExpireAt;
        /// <summary>
        /// True only for a license that has not yet expired; for example, expiry 10 days from now
        /// gives true and 40 days gives false.
        /// </summary>
        private bool _aboutToExpire => _expiredLicense == false && (DateTime.UtcNow.AddDays(30) >= _contractExpireAt);

        /// <summary>
        /// Static, so the variable is read once per process, not per component.
        /// </summary>
        private static readonly bool _isSuiteCloud = EnvironmentVariable.GetBool("SUITE_CLOUD", false);

        private bool _showCheckLicenseButton => _licenseLoaded && _expiredLicense && _isSuiteCloud;
        private bool _showConfigureButton => _isSuiteCloud == false;
        /// <summary>
        /// Example: 7 enabled rooms of 20 endpoints gives 35. A zero maximum yields 0 instead of
        /// dividing by zero.
        /// </summary>
        private int _licenseUsagePercent
            => _maxNumberOfEndpoints > 0
            ? (int)Math.Round(_enabledRooms * 100.0 / _maxNumberOfEndpoints)
            : 0;

        [Parameter]
        [EditorRequired]
        public FullConfig Config { get; set; }

        [Inject]
        private LicenseDownloader LicenseDownloader { get; set; } = default!;

        [Inject]
        private ILicenseReader LicenseReader { get; set; } = default!;

        protected override async Task OnInitializedAsync()
        {
            await RefreshLicense();
            // Set only after the first refresh, so the check button cannot appear from the default
            // expiry before loading.
            _licenseLoaded = true;
        }

        private Task OpenConfigureEditorAsync()
        {
            _showConfigureDialog = true;
            return Task.CompletedTask;
        }

        private async Task CheckLicenseAsync()
        {
            // Ignores repeated clicks while a check is still running.
            if (_isChecking)
            {
                return;
            }

            _isChecking = true;
            try
            {
                var result = await Task.Run(() => LicenseDownloader.ExecuteLicenseCheckWithResult());
                await RefreshLicense();
                _licenseCheckDialogTitle = result.IsSuccessful ? "License Status" : "License Check Failed";
                _licenseCheckDialogMessage = result.Message;
                _showLicenseCheckDialog = true;
            }
            finally
            {
                // Runs even if the check throws, so the button is re-enabled. In that case no
                // result dialog is shown.
                _licenseLoaded = true;
                _isChecking = false;
            }
        }

        private void CloseLicenseCheckDialog()
        {
            _showLicenseCheckDialog = false;
        }

        private async Task OnApiKeySaved()
        {
            await RefreshLicense();
            _licenseLoaded = true;
        }

        private async Task RefreshLicense()
        {
            try
            {
                var license = await LicenseReader.GetCurrentLicenseAsync();

                // Values are reset first so a null license leaves zero endpoints and the default
                // expiry.
                _contractExpireAt = default;
                _maxNumberOfEndpoints = 0;
                _enabledRooms = 0;

                if (license != null)
                {
                    _maxNumberOfEndpoints = LicenseReader.GetMaxNumberOfEndpoints(license);
                    _contractExpireAt = license.ContractExpireAt;
                    // Counts only enabled video systems. A null Config throws here and is caught
                    // below, giving zeros.
                    _enabledRooms = Config.VideoSystems.Count(x => x.Enabled);
                }
            }
            catch
            {
                // Any failure falls back to the no-license state, which displays as expired with
                // 0% usage.
                _contractExpireAt = default;
                _maxNumberOfEndpoints = 0;
                _enabledRooms = 0;
            }
        }
    }
}
