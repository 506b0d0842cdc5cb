/*
 * Lets the user edit and save the license API key inside a dialog whose visibility is two-way
 * bound through Visible and VisibleChanged. The editor is loaded from LicenseApiKeyService when
 * the dialog opens or closes. Edits are compared with that loaded value. A save calls the service
 * off the UI thread. When the result carries a license, the license is stored with this machine's
 * system ID and handed to LicenseReader, and then the parent is told through ApiKeySaved.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.DalroTra.Client;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.License
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class LicenseApiKeyConfigurationDialog
    {
        /// <summary>
        /// Remembers the previous Visible value so the editor reloads only when the dialog goes
        /// from hidden to shown, not on every parent re-render, which would wipe out typed edits.
        /// </summary>
        private bool _wasVisible;

        [Parameter]
        public bool Visible { get; set; }

        [Parameter]
        public EventCallback<bool> VisibleChanged { get; set; }

        [Parameter]
        public EventCallback ApiKeySaved { get; set; }

        private VeldelorMessageBox? _editorMessageBox;

        [Inject]
        private LicenseRepository LicenseRepository { get; set; } = default!;

        [Inject]
        private ILicenseApiKeyService LicenseApiKeyService { get; set; } = default!;

        [Inject]
        private ILicenseReader LicenseReader { get; set; } = default!;

        private string _apiKey = string.Empty;
        private string _initialApiKey = string.Empty;
        /// <summary>
        /// Ordinal comparison, so a key that differs only by letter case or by whitespace counts as
        /// unsaved.
        /// </summary>
        private bool _hasUnsavedChanges => !string.Equals(_initialApiKey, _apiKey, StringComparison.Ordinal);

        protected override void OnParametersSet()
        {
            if (Visible && !_wasVisible)
            {
                LoadLicenseEditor();
            }

            _wasVisible = Visible;
        }

        private async Task OnVisibleChanged(bool visible)
        {
            if (visible)
            {
                LoadLicenseEditor();
                // Set before notifying the parent so that the OnParametersSet run caused by the
                // parent's re-render with Visible true does not reload a second time.
                _wasVisible = true;
                await VisibleChanged.InvokeAsync(true);
                return;
            }

            await CloseConfigureDialog();
        }

        private async Task CloseConfigureDialog()
        {
            // Reloads the stored key on close, so unsaved edits are dropped and the next opening
            // starts from the stored value.
            LoadLicenseEditor();
            _wasVisible = false;
            await VisibleChanged.InvokeAsync(false);
        }

        private Task OnApiKeyChanged(string value)
        {
            // Null becomes empty so the change comparison and the later Trim never see null.
            _apiKey = value ?? string.Empty;
            _editorMessageBox?.Clear();
            return InvokeAsync(StateHasChanged);
        }

        private async Task SaveLicenseAsync()
        {
            if (!_hasUnsavedChanges)
            {
                return;
            }

            _editorMessageBox?.ShowInformation("Saving license API key...");
            // Runs the service call on a thread-pool thread so a slow save does not block the UI.
            var result = await Task.Run(() => LicenseApiKeyService.SaveApiKey(_apiKey));

            if (!result.IsValid)
            {
                _editorMessageBox?.ShowError(result.ErrorMessage, "", true);
                return;
            }

            // After a valid save, the trimmed key becomes the new baseline, so the save button
            // sees no pending change until the user edits again.
            _apiKey = _apiKey.Trim();
            _initialApiKey = _apiKey;

            // A valid result without a license skips local storage and the LicenseReader update,
            // but the parent is still notified.
            if (result.License != null)
            {
                var machineIDGenerator = GatsbyClient.GetCurrentMachineIdGenerator();
                var systemID = machineIDGenerator.FindSystemID();
                LicenseRepository.SaveLicense(result.License.Key, systemID);
                LicenseReader.SetLicense(result.License);
            }

            await ApiKeySaved.InvokeAsync();
            _editorMessageBox?.ShowSuccess("License API key saved.");
        }

        private void LoadLicenseEditor()
        {
            string apiKey = LicenseApiKeyService.GetCurrentApiKey();
            _apiKey = apiKey;
            _initialApiKey = apiKey;
            _editorMessageBox?.Clear();
        }
    }
}
