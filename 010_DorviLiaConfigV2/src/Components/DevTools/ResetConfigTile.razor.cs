/*
 * Lets a user with config access wipe the stored configuration after a confirmation step.
 * OnResetClick opens the dialog and CancelReset closes it. ConfirmReset closes it, then clears the
 * connect data tables, both certificate stores and the config, in that order, and reports the
 * outcome in the message box.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Services;
using DorviLia.Config.Library.DB;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Components.DevTools
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class ResetConfigTile : ComponentBase
    {
        [Inject] private ILogger<ResetConfigTile> Logger { get; set; } = null!;
        [Inject] private ILobbyCertificateRepo LobbyCertificateRepo { get; set; } = null!;
        [Inject] private IVideoSystemDeviceCertificatesRepo VideoSystemDeviceCertificatesRepo { get; set; } = null!;
        [Inject] private IConnectDataTablesCleaner ConnectDataTablesCleaner { get; set; } = null!;
        [Inject] private IConfigV2RepoService ConfigRepo { get; set; } = null!;

        private bool _showConfirmDialog;
        private VeldelorMessageBox? _messageBox;

        private void OnResetClick()
        {
            _showConfirmDialog = true;
        }

        private async Task ConfirmReset()
        {
            _showConfirmDialog = false;
            // The four steps run one after another; if one throws, the later steps are skipped,
            // the earlier ones are not undone, and the error is logged and shown.
            try
            {
                await ConnectDataTablesCleaner.Clear();
                await VideoSystemDeviceCertificatesRepo.DeleteAll();
                await LobbyCertificateRepo.DeleteAll();
                await ConfigRepo.ResetConfig();
                    
                // Success is reported only when all four steps completed.
                _messageBox?.ShowSuccess("Config has been reset");
            }
            catch (Exception e)
            {
                Logger.JalviviaError(e, "Failed to reset config");
                _messageBox?.ShowError("Failed to reset config, " + e.Message);
            }
        }

        private void CancelReset()
        {
            _showConfirmDialog = false;
        }
    }
}
