/*
 * Lists, edits, deletes and bulk-edits the video systems held in the saved configuration, shown in
 * a Telerik grid. It loads the configuration, the license limit and the IDs of locally stored
 * device certificates once at startup, then keeps all edits in the in-memory config list. Single
 * edits, deletes, enable toggles and bulk edits each finish by calling SaveAndDeployVideoSystems,
 * which pushes devices to the external device service first and only then saves and deploys
 * through the config repository using a data-freshness token. Changing a device's Enabled state
 * also adds or removes its device certificate through the API client. Grid filters, sorting and
 * column layout are saved to and restored from grid storage under a per-installation key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Services;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using Telerik.Blazor.Components;
using Telerik.Blazor;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Appliance.Core.Library;
using DorviLia.ConfigV2.Components.VideoSystems.BulkEdit;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.Config.Library.DB;
using DorviLia.ConfigV2.Helpers.CalendarProviders;
using DorviLia.Config.Library.Models.V2;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Config.Library.Models.VideoSystems;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.ConfigV2.Components.VideoSystems
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class VideoSystemsGrid : ComponentBase
    {
        /// <summary>
        /// Optional cascading dialog service; the license and missing-calendar alerts are shown
        /// only when it is present.
        /// </summary>
        [CascadingParameter] private DialogFactory? Dialogs { get; set; }
        [Inject] private ExternalUrlSettings ExternalUrlSettings { get; set; } = null!;
        [Inject] private ICalendarProviderFactory CalendarProviderFactory { get; set; } = null!;
        [Inject] private IVideoSystemDeviceCertificatesRepo VideoSystemDeviceCertificatesRepo { get; set; } = null!;
        [Inject] private IConnectDevicesSaver ConnectDevicesSaver { get; set; } = null!;
        [Inject] private IConnectApiClientFactory ConnectApiClientFactory { get; set; } = null!;
        [Inject] private IConfigV2RepoService ConfigRepo { get; set; } = null!;
        [Inject] private ILicenseReader LicenseReader { get; set; } = null!;
        [Inject] private IGridStorage GridStorage { get; set; } = null!;
        [Inject] private ILogger<VideoSystemsGrid> Logger { get; set; } = null!;
        /// <summary>
        /// Reference to the single-device editor, used during save to run its authentication check
        /// and its two certificate components.
        /// </summary>
        private VideoSystemEdit _videoSystemEdit;
        private GridEditor? _gridEditor;
        private BulkVideoSystemsEditor? _bulkVideoSystemsEditor;
        /// <summary>
        /// Fallback storage key for grid state; OnInitializedAsync replaces it with one derived
        /// from the suite base URL when that is set.
        /// </summary>
        private string _uniqueStorageKey = "video-system-grid-key-DorviLia.ConfigV2";
        private VideoSystemVM? _currentVideoSystem;
        private TelerikGrid<VideoSystemVM>? _videoSystemGrid;
        private List<int?> PageSizes { get; set; } = new List<int?> { 10, 20, 50, 100, 200, 500, 1000 };
        private int PageSize { get; set; } = 20;
        private int CurrentPage { get; set; } = 1;
        private FullConfig? _config;
        private bool _loading = false;
        /// <summary>
        /// Compares the hash taken when the editor opened with the current hash, so it depends on
        /// how VideoSystemVM computes GetHashCode.
        /// </summary>
        private bool _hasUnsavedChanges => _initialHash != _currentVideoSystem?.GetHashCode();
        private int _initialHash = 0;
        private string? _sipAddressValidationError;
        private string? _calendarValidationError;
        /// <summary>
        /// Debounce counter; each call to DelaySaveUntilNoClicksFor1Sec increments it, and only the
        /// call that is still the latest after the delay goes on to save.
        /// </summary>
        private int _selectionChangeCounter;
        /// <summary>
        /// Default license limit on enabled devices, kept when no license can be read.
        /// </summary>
        private int _maxNumberOfEndpoints = 5;
        private bool _hasCalendarConnectionToUse = false;
        private PredefinedFilter _lastSetFilter;
        private VeldelorMessageBox? _messageBox;
        private bool _hasLoadedGridState = false;
        /// <summary>
        /// Unique IDs of devices whose Enabled toggle is still being processed, so a second toggle
        /// on the same row is ignored until the first one finishes.
        /// </summary>
        private readonly HashSet<string> _toggleUpdateInProgress = new();
        /// <summary>
        /// Case-insensitive set of device IDs that have a certificate in the local certificate
        /// repository; HasDeviceCertificate checks it next to CertificateId.
        /// </summary>
        private HashSet<string> _videoSystemIdsWithLocalCertificates = new(StringComparer.OrdinalIgnoreCase);
        private readonly VideoSystemGridSelection _selection = new();
        /// <summary>
        /// IDs captured when the bulk editor opens, so the bulk save acts on that selection even if
        /// the grid selection changes while the editor is open.
        /// </summary>
        private List<string> _bulkEditSelectedVideoSystemIds = new();
        private bool _showBulkEditProgress = false;
        private bool _bulkEditProgressSucceeded = false;
        /// <summary>
        /// Devices whose certificate sync failed during a bulk Enabled change; they keep their old
        /// Enabled value and switch the progress title and bar to the warning style.
        /// </summary>
        private readonly List<VideoSystemVM> _failedBulkEnabledVideoSystems = new();
        private int _currentUpdatedVideoSystems = 0;
        private int _totalVideoSystemsToUpdate = 0;
        private IConnectApiClient? _connectApiClient;
        /// <summary>
        /// Throws if read before OnInitializedAsync has created the client.
        /// </summary>
        private IConnectApiClient ConnectApiClient =>
            _connectApiClient ?? throw new InvalidOperationException("ConnectApiClient not initialized");

        /// <summary>
        /// Selection state over the rows that pass the current grid filter, across all pages, not
        /// just the visible page.
        /// </summary>
        private (bool any, bool all) FilteredSelectionState => _selection.GetSelectionState(GetFilteredVideoSystems());

        /// <summary>
        /// Resolves the captured IDs against the current config list, so devices deleted in the
        /// meantime drop out.
        /// </summary>
        private List<VideoSystemVM> BulkEditSelectedVideoSystems => GetVideoSystemsByIds(_bulkEditSelectedVideoSystemIds);

        private int TotalVideoSystemsCount => _config?.VideoSystems.Count ?? 0;
        /// <summary>
        /// Whole-number percentage of devices processed, 0 when nothing is to be updated. For
        /// example, 3 of 7 gives 42.857, which rounds to 43.
        /// </summary>
        private int BulkEditProgressPercent
            => _totalVideoSystemsToUpdate == 0
            ? 0
            : (int)Math.Round((double)_currentUpdatedVideoSystems / _totalVideoSystemsToUpdate * 100);
        /// <summary>
        /// After success the bar is forced to 100, even when the running count did not reach the
        /// total.
        /// </summary>
        private int BulkEditProgressBarValue
            => _bulkEditProgressSucceeded
            ? 100
            : BulkEditProgressPercent;
        private int BulkEditProgressDoneCount
            => _bulkEditProgressSucceeded
            ? _totalVideoSystemsToUpdate
            : _currentUpdatedVideoSystems;
        private string BulkEditProgressTitle
            => _bulkEditProgressSucceeded
            ? _failedBulkEnabledVideoSystems.Count > 0 ? "Completed with errors" : "Success"
            : "Applying bulk edit";
        private string BulkEditProgressBarClass
            => _bulkEditProgressSucceeded
            ? _failedBulkEnabledVideoSystems.Count > 0
                ? "bulk-edit-progress__bar bulk-edit-progress__bar--warning"
                : "bulk-edit-progress__bar bulk-edit-progress__bar--success"
            : "bulk-edit-progress__bar";

        /// <summary>
        /// Grid state is restored once, on the first render pass after the grid reference exists,
        /// because restoring it needs the grid instance and browser storage.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!_hasLoadedGridState && _videoSystemGrid != null)
            {
                await LoadAndSetState();
                // Set even when the restore fails inside LoadAndSetState, because that method
                // catches its own errors; the restore is therefore not retried on later renders.
                _hasLoadedGridState = true;
            }
            await base.OnAfterRenderAsync(firstRender);
        }
        private bool _jbidPwd;
        private VeldelorMessageBox? _editMessageBox;
        /// <summary>
        /// Clears the duplicate-SIP and duplicate-calendar messages as soon as the user edits a
        /// field, so an old duplicate error does not stay on screen.
        /// </summary>
        private async Task OnFormFieldChanged()
        {
            _sipAddressValidationError = null;
            _calendarValidationError = null;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Returns true when the save should be skipped. For example, toggles at 0 s, 0.3 s and 0.6
        /// s take counter values 1, 2 and 3. The first two wake up to find the counter at 3 and
        /// return true. Only the third returns false and saves, about 1 s after the last click.
        /// </summary>
        private async Task<bool> DelaySaveUntilNoClicksFor1Sec()
        {
            // Increment the counter (atomically)
            var selectionChangeNr = Interlocked.Increment(ref _selectionChangeCounter);

            // Wait, then check if another call was made in the meantime
            await Task.Delay(TimeSpan.FromSeconds(1));
            return selectionChangeNr != _selectionChangeCounter;
        }

        /// <summary>
        /// Debounced save used by the Enabled toggle, so rapid toggles result in a single save and
        /// deploy.
        /// </summary>
        private async Task OnSelectionChange()
        {
            if (_config == null)
                return;
            var saveCanceled = await DelaySaveUntilNoClicksFor1Sec();
            if (saveCanceled)
                return;
            await SaveAndDeployVideoSystems();
        }

        /// <summary>
        /// Saves the whole in-memory device list. The device-service push must succeed first; if it
        /// fails, that method has already shown and logged the error and nothing is deployed.
        /// </summary>
        private async Task SaveAndDeployVideoSystems()
        {
            if (_config == null)
                return;
            try
            {
                if (!await SaveConnectDevicesToConnect())
                    return;

                // Holds the config object that was sent, so the returned freshness token is stored
                // on that same object and the next save is not rejected as outdated.
                var configToSave = _config;
                var savedDataFreshness = await ConfigRepo.SaveAndDeploy(_config.VideoSystems, _config.DataFreshness);
                configToSave.DataFreshness = savedDataFreshness;
            }
            catch (OutdatedException)
            {
                _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.");
            }
            catch (ValidationException ex)
            {
                _messageBox?.ShowError("Validation failed: " + ex.Message);
            }
            catch (Exception ex)
            {
                _messageBox?.ShowError("Failed to save: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false instead of throwing so the caller can stop before deploying; every
        /// exception is shown to the user and logged.
        /// </summary>
        private async Task<bool> SaveConnectDevicesToConnect()
        {
            try
            {
                if (_config != null)
                    await ConnectDevicesSaver.Save(_config.VideoSystems);
                return true;
            }
            catch (Exception ex)
            {
                var message = "Failed to save devices to CONNECT, " + ex.Message;
                _messageBox?.ShowError(message);
                Logger.JalviviaError(ex, message);
                return false;
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // Created before the try block, so the client exists even if loading the config fails.
            _connectApiClient = ConnectApiClientFactory.Create();
            try
            {
                _loading = true;
                _config = await ConfigRepo.GetSavedConfig();
                // True only when the config exists and contains an advanced key with this ID whose
                // flag is set; comparing with true turns a null config into false.
                _jbidPwd = _config?.AdvancedKeys.Any(x => x.Id == "configv2.joinbyidandpwd" && x.isName_trueYes) == true;
                _videoSystemIdsWithLocalCertificates = await LoadVideoSystemIdsWithLocalCertificates();
                var saveLocation = ExternalUrlSettings.SuiteBaseUrl;
                // Hashes the suite base URL with SHA-384 and Base64-encodes it, giving each
                // installation its own grid-storage key without storing the URL itself.
                if (!string.IsNullOrWhiteSpace(saveLocation))
                    _uniqueStorageKey = "video-system-grid-key-" + Convert.ToBase64String(System.Security.Cryptography.SHA384.HashData(System.Text.Encoding.UTF8.GetBytes(saveLocation)));
                // Not awaited, so page loading does not wait for the calendar provider.
                _ = GetCalendars();
                await LoadLicense();
            }
            catch (Exception ex)
            {
                _messageBox?.ShowError("Failed to load the config. " + ex.Message);
            }
            finally
            {
                _loading = false;
            }
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Sets _hasCalendarConnectionToUse when the one-button config's calendar connection ID
        /// matches any of the three connection lists. If so, it asks the provider for calendars;
        /// any error from the provider is swallowed.
        /// </summary>
        private async Task GetCalendars()
        {
            if (_config == null)
                return;

            _hasCalendarConnectionToUse =
                _config.GraphConnections.Any(x => x.Id == _config.OneButtonToPushConfig.CalendarConnectionId) ||
                _config.GoogleConnections.Any(x => x.Id == _config.OneButtonToPushConfig.CalendarConnectionId) ||
                _config.EwsConnections.Any(x => x.Id == _config.OneButtonToPushConfig.CalendarConnectionId);
            if (_hasCalendarConnectionToUse)
            {
                try
                {
                    var calendarProvider = await CalendarProviderFactory.Get();
                    var calendars = await calendarProvider.GetCalendars(new Progress<string>());
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Only a license that is actually read replaces the default limit of 5.
        /// </summary>
        private async Task LoadLicense()
        {
            var license = await LicenseReader.GetCurrentLicenseAsync();

            if (license != null)
                _maxNumberOfEndpoints = LicenseReader.GetMaxNumberOfEndpoints(license);
        }
        /// <summary>
        /// Starts a new-device edit with a fresh GUID, Type "2" and the HP endpoint type. It takes
        /// the unsaved-changes baseline after defaults are applied and clears old duplicate errors
        /// before opening the editor.
        /// </summary>
        private void AddPoly()
        {
            _currentVideoSystem = new VideoSystemVM
            {
                UniqueId = Guid.NewGuid().ToString(),
                Type = "2",
                EndpointType = EndpointTypes.HP,
            };
            _currentVideoSystem.SetDefaultValues();
            _initialHash = _currentVideoSystem.GetHashCode();
            _sipAddressValidationError = null;
            _calendarValidationError = null;
            _gridEditor?.OpenEditor();
        }

        /// <summary>
        /// Captures the selected IDs before opening the bulk editor; OnBulkEditorClosed clears them
        /// again.
        /// </summary>
        private async Task OpenBulkEdit()
        {
            _bulkEditSelectedVideoSystemIds = _selection.GetSelectedIds();
            if (_bulkVideoSystemsEditor != null)
            {
                await _bulkVideoSystemsEditor.OpenEditor();
            }
        }

        private void OnBulkEditorClosed()
        {
            _bulkEditSelectedVideoSystemIds = new();
        }

        /// <summary>
        /// Starts a new-device edit with Type "1" and the integrated endpoint type. The baseline
        /// hash is taken before the 20-character generated API password is assigned.
        /// </summary>
        private void AddCisco()
        {
            _currentVideoSystem = new VideoSystemVM
            {
                UniqueId = Guid.NewGuid().ToString(),
                Type = "1",
                EndpointType = EndpointTypes.IntegratedCisco,
            };
            _currentVideoSystem.SetDefaultValues();

            _initialHash = _currentVideoSystem.GetHashCode();
            _currentVideoSystem.MacroMeetingsAPIPassword = PasswordGenerator.GenerateRandomPassword(20);
            _sipAddressValidationError = null;
            _calendarValidationError = null;
            _gridEditor?.OpenEditor();
        }

        /// <summary>
        /// Only the first item of the delete command is used. The row is removed and saved only
        /// after its certificates are deleted; if that fails, the device stays in the list.
        /// </summary>
        private async Task OnGridDelete(GridCommandEventArgs args)
        {
            if (_config == null)
                return;
            var deletedItem = (VideoSystemVM)args.Items.First();
            if (!await TryDeleteCertificatesForVideoSystem(deletedItem))
                return;
            _config.VideoSystems.RemoveAll(x => x.UniqueId == deletedItem.UniqueId);
            _selection.Remove(deletedItem);
            await SaveAndDeployVideoSystems();
        }

        /// <summary>
        /// Deletes the remote certificate when the device has a CertificateId, then the local
        /// certificate row. FileNotFoundException from the remote delete counts as already gone.
        /// Any other failure is logged and shown, and the method returns false.
        /// </summary>
        private async Task<bool> TryDeleteCertificatesForVideoSystem(VideoSystemVM videoSystem)
        {
            try
            {
                if (!string.IsNullOrEmpty(videoSystem.CertificateId))
                {
                    try
                    {
                        await ConnectApiClient.DeviceCertDelete(new DeviceCertDeleteRequestV4
                        {
                            CertificateId = videoSystem.CertificateId
                        });
                    }
                    catch (FileNotFoundException) { }
                }

                await VideoSystemDeviceCertificatesRepo.Delete(videoSystem.UniqueId);
                _videoSystemIdsWithLocalCertificates.Remove(videoSystem.UniqueId);
                return true;
            }
            catch (Exception ex)
            {
                Logger.JalviviaError(ex, "Failed to delete certificate for video system '{VideoSystemId}' when deleting device from grid", videoSystem.UniqueId);
                _messageBox?.ShowError("Failed to delete certificate for '" + videoSystem.WebexDeviceName + "'. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the save checks in order: model validation, then unique SIP address, then unique
        /// calendar address, then the editor's authentication check, then both certificate
        /// components. Each check can set args.Cancel and stop before anything is written.
        /// </summary>
        private async Task OnSavedHandler(CancelEventArgs args)
        {
            if (_config == null)
                return;
            var validationResults = _currentVideoSystem?.ValidationResult();
            if (validationResults != null && validationResults.Any())
            {
                _editMessageBox?.ShowValidationFeedback(validationResults);
                args.Cancel = true;
                return;
            }
            if (_currentVideoSystem != null)
            {
                // Duplicate check ignores the device being edited (same UniqueId) and compares
                // case-insensitively, so "Room1@x" and "room1@X" collide. An empty URI is never
                // treated as a duplicate.
                var existingSipAddress = string.IsNullOrEmpty(_currentVideoSystem.URI)
                    ? null
                    : _config.VideoSystems.FirstOrDefault(vs =>
                        vs.UniqueId != _currentVideoSystem.UniqueId &&
                        !string.IsNullOrEmpty(vs.URI) &&
                        vs.URI.Equals(_currentVideoSystem.URI, StringComparison.OrdinalIgnoreCase));
                if (existingSipAddress != null)
                {
                    _sipAddressValidationError = "A device with this SIP address already exists. Please use a different SIP address or remove an existing device";
                    args.Cancel = true;
                    return;
                }
                // Same rule for the calendar room address: only non-empty addresses on other
                // devices, compared case-insensitively.
                var existingRoom = string.IsNullOrEmpty(_currentVideoSystem.RoomAddress)
                    ? null
                    : _config.VideoSystems.FirstOrDefault(vs =>
                    vs.UniqueId != _currentVideoSystem.UniqueId && !string.IsNullOrEmpty(vs.RoomAddress) && vs.RoomAddress.Equals(_currentVideoSystem.RoomAddress, StringComparison.OrdinalIgnoreCase));
                if (existingRoom != null)
                {
                    _calendarValidationError = "This calendar is already assigned to another device. Please use a different calendar address.";
                    args.Cancel = true;
                    return;
                }
                _sipAddressValidationError = null;
                _calendarValidationError = null;
                if (_videoSystemEdit != null)
                {
                    if (!await _videoSystemEdit.ValidateTeamsAuthSettings())
                    {
                        args.Cancel = true;
                        return;
                    }
                }
                if (_videoSystemEdit?.CertUploader != null)
                {
                    // The certificate components receive the same args and may cancel it
                    // themselves, which the check below picks up.
                    await _videoSystemEdit.CertUploader.OnSave(args);
                }
                if (_videoSystemEdit?.DeviceCertAutoMode != null)
                {
                    await _videoSystemEdit.DeviceCertAutoMode.OnSave(args);
                }
                if (args.Cancel)
                {
                    return;
                }
                await UpdateVideoSystem(_currentVideoSystem);
                await SaveAndDeployVideoSystems();
                // Reloaded after saving because the certificate components may have added or
                // removed local certificates for this device.
                _videoSystemIdsWithLocalCertificates = await LoadVideoSystemIdsWithLocalCertificates();
            }
            _videoSystemGrid?.Rebind();
        }

        /// <summary>
        /// Stops early when none of the captured IDs still exist, when the model applies no fields,
        /// or when enabling Lobby Auto Admit would clash with a certificate. The failure list is
        /// cleared before these checks.
        /// </summary>
        private async Task OnBulkSavedHandler(BulkEditModel bulkEditModel)
        {
            if (_config == null)
                return;

            var selectedVideoSystems = GetVideoSystemsByIds(_bulkEditSelectedVideoSystemIds);
            if (selectedVideoSystems.Count == 0)
            {
                return;
            }

            _failedBulkEnabledVideoSystems.Clear();

            if (!bulkEditModel.HasFieldsToApply())
            {
                return;
            }

            if (!ValidateBulkLobbyAutoAdmit(selectedVideoSystems, bulkEditModel))
            {
                return;
            }

            // License check counts only devices that would switch from disabled to enabled. For
            // example, with 4 enabled, a limit of 5, and 3 selected devices of which 2 are
            // disabled, the projected total is 6, so the edit is rejected.
            if (bulkEditModel.Enabled.Apply && bulkEditModel.Enabled.Value)
            {
                var currentlyEnabled = _config.VideoSystems.Count(x => x.Enabled);
                var videoSystemsEnablingFromDisabled = selectedVideoSystems.Count(x => !x.Enabled);
                var projectedTotal = currentlyEnabled + videoSystemsEnablingFromDisabled;
                if (projectedTotal > _maxNumberOfEndpoints)
                {
                    if (Dialogs != null)
                    {
                        await Dialogs.AlertAsync(
                            $"Bulk edit would enable {projectedTotal} rooms, but the license only allows {_maxNumberOfEndpoints}. Please select fewer disabled rooms or disable other rooms first.",
                            "Licensed exceeded"
                        );
                    }
                    // Aborts even when no dialog service is present to show the alert.
                    return;
                }
            }

            _showBulkEditProgress = true;
            _bulkEditProgressSucceeded = false;
            _currentUpdatedVideoSystems = 0;
            // When Enabled is part of the edit, only devices whose state actually changes are
            // counted; otherwise every selected device counts.
            _totalVideoSystemsToUpdate = bulkEditModel.Enabled.Apply
                ? selectedVideoSystems.Count(x => x.Enabled != bulkEditModel.Enabled.Value)
                : selectedVideoSystems.Count;
            await InvokeAsync(StateHasChanged);

            if (bulkEditModel.Enabled.Apply)
            {
                // Certificates are synced before the new values are applied, because the sync
                // picks devices by comparing their current Enabled value with the target.
                await TrySyncCertificatesForBulkEnabledChange(selectedVideoSystems, bulkEditModel.Enabled.Value);
            }
            ApplyBulkEditPreservingFailedEnabledState(selectedVideoSystems, bulkEditModel);

            await SaveAndDeployVideoSystems();
            // The progress count is set to the total after saving, even if the save failed.
            _currentUpdatedVideoSystems = _totalVideoSystemsToUpdate;
            _videoSystemGrid?.Rebind();
            if (_showBulkEditProgress)
            {
                _currentUpdatedVideoSystems = _totalVideoSystemsToUpdate;
                _bulkEditProgressSucceeded = true;
                _showBulkEditProgress = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Resets the progress counters to the devices that change state and syncs each one without
        /// popups; failures are collected for ApplyBulkEditPreservingFailedEnabledState. The
        /// Enabled flags themselves are not changed here.
        /// </summary>
        private async Task TrySyncCertificatesForBulkEnabledChange(IEnumerable<VideoSystemVM> videoSystems, bool enableVideoSystems)
        {
            _currentUpdatedVideoSystems = 0;
            _totalVideoSystemsToUpdate = videoSystems.Count(x => x.Enabled != enableVideoSystems);
            foreach (var videoSystem in videoSystems.Where(x => x.Enabled != enableVideoSystems))
            {
                _currentUpdatedVideoSystems += 1;
                // Refresh step is 10% of all passed devices, rounded up and capped at 10. For
                // example, 35 devices give ceil(3.5) = 4, so the UI refreshes every 4th device; 5
                // devices give 1; 200 give 10.
                var stateRefreshInterval = Math.Min(10, Math.Ceiling(videoSystems.Count() * 0.1));
                if (_currentUpdatedVideoSystems % stateRefreshInterval == 0)
                    StateHasChanged();
                if (!await TrySyncDeviceCertificateWhenChangingEnabled(videoSystem, enableVideoSystems, showErrorMessage: false))
                {
                    _failedBulkEnabledVideoSystems.Add(videoSystem);
                }
            }
        }

        /// <summary>
        /// Applies the bulk edit to every selected device. Devices whose certificate sync failed
        /// get their previous Enabled value back while still receiving the other bulk fields.
        /// Without an Enabled change or without failures, the list overload is used directly.
        /// </summary>
        private void ApplyBulkEditPreservingFailedEnabledState(IReadOnlyList<VideoSystemVM> selectedVideoSystems, BulkEditModel bulkEditModel)
        {
            if (!bulkEditModel.Enabled.Apply || _failedBulkEnabledVideoSystems.Count == 0)
            {
                BulkVideoSystemUpdater.Apply(selectedVideoSystems, bulkEditModel);
                return;
            }

            var failedVideoSystemIds = _failedBulkEnabledVideoSystems.Select(x => x.UniqueId).ToHashSet();

            foreach (var videoSystem in selectedVideoSystems)
            {
                var previousEnabled = videoSystem.Enabled;
                BulkVideoSystemUpdater.Apply(videoSystem, bulkEditModel);
                if (failedVideoSystemIds.Contains(videoSystem.UniqueId))
                {
                    videoSystem.Enabled = previousEnabled;
                }
            }
        }

        /// <summary>
        /// Blocks the bulk edit only when it turns Lobby Auto Admit on and at least one selected
        /// device has a certificate; the error names every conflicting device.
        /// </summary>
        private bool ValidateBulkLobbyAutoAdmit(IReadOnlyList<VideoSystemVM> selectedVideoSystems, BulkEditModel bulkEditModel)
        {
            if (!bulkEditModel.LobbyAutoAdmit.Apply || !bulkEditModel.LobbyAutoAdmit.Value)
            {
                return true;
            }

            var conflictingVideoSystems = selectedVideoSystems.Where(HasDeviceCertificate).ToList();
            if (conflictingVideoSystems.Count == 0)
            {
                return true;
            }

            _messageBox?.ShowError(
                "A device can either have a Microsoft Teams certificate or Lobby Auto Admit enabled, not both. Remove the certificate before enabling Lobby Auto Admit, or disable Lobby Auto Admit before adding a certificate. Conflicting devices: " + GetVideoSystemDisplayNames(conflictingVideoSystems)
            );
            return false;
        }

        /// <summary>
        /// A device counts as having a certificate when it has a remote CertificateId or its ID is
        /// in the local-certificate set.
        /// </summary>
        private bool HasDeviceCertificate(VideoSystemVM videoSystem)
        {
            return !string.IsNullOrWhiteSpace(videoSystem.CertificateId)
                || (!string.IsNullOrWhiteSpace(videoSystem.UniqueId) && _videoSystemIdsWithLocalCertificates.Contains(videoSystem.UniqueId));
        }

        /// <summary>
        /// Clears the counters, success flag and failure list so the next bulk edit starts from
        /// zero.
        /// </summary>
        private void ResetBulkEditProgress()
        {
            _currentUpdatedVideoSystems = 0;
            _totalVideoSystemsToUpdate = 0;
            _bulkEditProgressSucceeded = false;
            _failedBulkEnabledVideoSystems.Clear();
        }

        private async Task CloseBulkEditProgress()
        {
            _showBulkEditProgress = false;
            ResetBulkEditProgress();
            await InvokeAsync(StateHasChanged);
        }

        private void OnVideoSystemSelectionChanged(VideoSystemVM videoSystem, bool selected)
        {
            _selection.SetSelected(videoSystem, selected);
        }

        /// <summary>
        /// Selecting or deselecting all only touches rows that pass the current filter; selections
        /// outside the filter are kept.
        /// </summary>
        private void OnSelectAllFilteredVideoSystemsChanged(bool selected)
        {
            var filteredVideoSystems = GetFilteredVideoSystems();
            if (selected)
                _selection.SelectAll(filteredVideoSystems);
            else
                _selection.DeselectAll(filteredVideoSystems);
        }

        /// <summary>
        /// Applies only the grid's filter descriptors, not paging or sorting, so the result holds
        /// every matching device across all pages in config order. It returns an empty list before
        /// the config or grid exists.
        /// </summary>
        private List<VideoSystemVM> GetFilteredVideoSystems()
        {
            if (_config == null || _videoSystemGrid == null)
                return new List<VideoSystemVM>();

            var state = _videoSystemGrid.GetState();
            var request = new DataSourceRequest
            {
                Filters = state.FilterDescriptors.ToList()
            };

            return _config.VideoSystems.ToDataSourceResult(request).Data.Cast<VideoSystemVM>().ToList();
        }

        /// <summary>
        /// Returns matching devices in config order, not in ID order; unknown IDs are skipped, and
        /// IDs are matched case-sensitively.
        /// </summary>
        private List<VideoSystemVM> GetVideoSystemsByIds(IEnumerable<string> selectedIds)
        {
            if (_config == null)
                return new List<VideoSystemVM>();

            var idSet = selectedIds.ToHashSet();
            return _config.VideoSystems.Where(x => idSet.Contains(x.UniqueId)).ToList();
        }

        /// <summary>
        /// Marks the device as not connected, then replaces the existing entry with the same
        /// UniqueId. Because OnEdit works on a deep clone, the selection is switched to the new
        /// instance too. A new device goes to the top of the list after filters and sorting are
        /// cleared, so it shows up in the grid.
        /// </summary>
        private async Task UpdateVideoSystem(VideoSystemVM videoSystem)
        {
            if (_config == null)
                return;
            videoSystem.Connected = false;
            var index = _config.VideoSystems.FindIndex(x => x.UniqueId == videoSystem.UniqueId);
            if (index >= 0)
            {
                _config.VideoSystems[index] = videoSystem;
                ReplaceSelectedVideoSystem(videoSystem);
            }
            else
            {
                await ApplyFilter(PredefinedFilter.None);
                _config.VideoSystems.Insert(0, _currentVideoSystem);
            }
        }

        private void ReplaceSelectedVideoSystem(VideoSystemVM videoSystem)
        {
            _selection.Replace(videoSystem);
        }

        private void RefreshGrid()
        {
            _videoSystemGrid?.Rebind();
            StateHasChanged();
        }

        /// <summary>
        /// A null result from the repository is treated as empty; blank IDs are dropped and lookups
        /// are case-insensitive.
        /// </summary>
        private async Task<HashSet<string>> LoadVideoSystemIdsWithLocalCertificates()
        {
            var localCertificates = await VideoSystemDeviceCertificatesRepo.GetAll() ?? new List<VideoSystemDeviceCertificateRow>();
            return localCertificates
                .Select(x => x.VideoSystemId)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Without both a saved grid state and saved column states, it applies the ShowAll preset
        /// instead. Otherwise saved index, visibility and width are copied onto the grid's current
        /// columns, matched by Field or by Id, so columns without a saved entry keep their
        /// defaults.
        /// </summary>
        private async Task LoadAndSetState()
        {
            try
            {
                var savedGridState = await GridStorage.LoadGridState<VideoSystemVM>(_uniqueStorageKey);
                var savedColumnStates = await GridStorage.LoadGridColumnStates(_uniqueStorageKey);
                if (savedGridState == null || savedColumnStates == null)
                {
                    await ApplyFilter(PredefinedFilter.ShowAll);
                    return;
                }

                if (_videoSystemGrid != null)
                {
                    var gridState = _videoSystemGrid.GetState();

                    // Apply saved column states to the grid's column states
                    foreach (var newState in gridState.ColumnStates)
                    {
                        var oldState = savedColumnStates.FirstOrDefault(x =>
                            (x.Field != null && x.Field == newState.Field) ||
                            (x.Id != null && x.Id == newState.Id));

                        if (oldState != null)
                        {
                            newState.Index = oldState.Index;
                            newState.Visible = oldState.Visible;
                            newState.Width = oldState.Width;
                        }
                    }
                    // Renumbers columns from 0 in their current order, so gaps or overlaps left by
                    // the merge disappear; for example, indexes 0, 2 and 5 become 0, 1 and 2.
                    var index = 0;
                    foreach (var columnState in gridState.ColumnStates.OrderBy(x => x.Index))
                        columnState.Index = index++;
                    savedGridState.ColumnStates = gridState.ColumnStates;
                    await _videoSystemGrid.SetStateAsync(savedGridState);
                }
            }
            catch (InvalidOperationException ex)
            {
                Logger.JalviviaDebug("JSInterop cannot be used during pre-rendering, {errorMessage}", ex.Message);
            }
        }

        private async Task OnGridStateChanged(GridStateEventArgs<VideoSystemVM> args)
        {
            await SaveGridState(args.GridState);
        }

        /// <summary>
        /// A failed save to storage is logged and otherwise ignored, so it never interrupts grid
        /// use.
        /// </summary>
        private async Task SaveGridState(GridState<VideoSystemVM> gridState)
        {
            try
            {
                await GridStorage.SaveGridState(_uniqueStorageKey, gridState);
            }
            catch (Exception ex)
            {
                Logger.JalviviaError("Failed to save grid state to local storage: {errorMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Replaces filters and sorting with a preset. Default shows only enabled devices; the
        /// status preset sorts by VideoSystemStatus descending; NewlyAdded filters on that status;
        /// ShowAll lists enabled devices first; None clears both. The result is persisted and the
        /// grid is rebound.
        /// </summary>
        private async Task ApplyFilter(PredefinedFilter predefinedFilter)
        {
            if (_videoSystemGrid == null) return;
            var gridState = _videoSystemGrid.GetState();
            switch (predefinedFilter)
            {
                case PredefinedFilter.Default:
                    gridState.SortDescriptors = new List<SortDescriptor>();
                    gridState.FilterDescriptors = new List<IFilterDescriptor> { new FilterDescriptor("Enabled", FilterOperator.IsEqualTo, true) };
                    break;
                case PredefinedFilter.WebexStatus:
                    gridState.FilterDescriptors = new List<IFilterDescriptor>();
                    gridState.SortDescriptors = new List<SortDescriptor> { new SortDescriptor("VideoSystemStatus", Telerik.DataSource.ListSortDirection.Descending) };
                    break;
                case PredefinedFilter.NewlyAdded:
                    gridState.SortDescriptors = new List<SortDescriptor>();
                    gridState.FilterDescriptors = new List<IFilterDescriptor> { new FilterDescriptor("VideoSystemStatus", FilterOperator.IsEqualTo, VideoSystemStatus.NewlyAdded) };
                    break;
                case PredefinedFilter.ShowAll:
                    gridState.FilterDescriptors = new List<IFilterDescriptor>();
                    gridState.SortDescriptors = new List<SortDescriptor> { new SortDescriptor("Enabled", Telerik.DataSource.ListSortDirection.Descending) };
                    break;
                case PredefinedFilter.None:
                    gridState.FilterDescriptors = new List<IFilterDescriptor>();
                    gridState.SortDescriptors = new List<SortDescriptor>();
                    break;
                default:
                    break;
            }
            // Remembered so GetThemeColor can highlight the button of the active preset.
            _lastSetFilter = predefinedFilter;
            if (_videoSystemGrid != null)
            {
                await _videoSystemGrid.SetStateAsync(gridState);
                await SaveGridState(gridState);
                RefreshGrid();
            }
        }

        private string GetThemeColor(PredefinedFilter filter)
        {
            if (_lastSetFilter != filter)
                return "base";
            return "tertiary";
        }

        /// <summary>
        /// Ignores repeat toggles while one is in progress for the same device, and ignores no-op
        /// changes. Enabling is refused at the license limit, or for a device whose Type isn't "1"
        /// and that has no calendar address. The new value is shown at once, reverted if the
        /// certificate sync fails, and otherwise saved through the debounced path.
        /// </summary>
        private async Task OnToggleChanged(VideoSystemVM item, bool newValue)
        {
            if (_config == null)
                return;
            if (_toggleUpdateInProgress.Contains(item.UniqueId))
                return;
            var oldValue = item.Enabled;
            if (oldValue == newValue) return;

            if (newValue)
            {
                var currentlyEnabled = _config.VideoSystems.Count(x => x.Enabled);
                if (currentlyEnabled == _maxNumberOfEndpoints)
                {
                    if (Dialogs != null)
                    {
                        await Dialogs.AlertAsync("Maximum number of licensed rooms enabled. \nPlease disable a different one to enable '" + item.WebexDeviceName + "'", "Licensed rooms exceeded");
                        return;
                    }
                }
                else if (item.Type != "1" && string.IsNullOrEmpty(item.RoomAddress) && Dialogs != null)
                {
                    await Dialogs.AlertAsync("No calendar added to device, please add calendar to enable this device", "Missing calendar");
                    return;
                }
            }
            // Marked before the first await so a second click during the certificate sync is
            // ignored; the finally block always clears the mark.
            _toggleUpdateInProgress.Add(item.UniqueId);
            item.Enabled = newValue;
            await InvokeAsync(StateHasChanged);

            try
            {
                if (!await TrySyncDeviceCertificateWhenChangingEnabled(item, newValue))
                {
                    item.Enabled = oldValue;
                    return;
                }
                await OnSelectionChange();
            }
            finally
            {
                _toggleUpdateInProgress.Remove(item.UniqueId);
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// When disabling, deletes any remote certificate and clears CertificateId. When enabling,
        /// refuses if Lobby Auto Admit is on and a certificate exists, keeps an existing remote
        /// certificate, and uploads the local certificate when there is one. The returned ID is
        /// stored on the device. Errors are logged, shown only when showErrorMessage is true, and
        /// turned into false.
        /// </summary>
        private async Task<bool> TrySyncDeviceCertificateWhenChangingEnabled(VideoSystemVM videoSystem, bool enableVideoSystem, bool showErrorMessage = true)
        {
            try
            {
                if (!enableVideoSystem)
                {
                    if (!string.IsNullOrEmpty(videoSystem.CertificateId))
                    {
                        try
                        {
                            await ConnectApiClient.DeviceCertDelete(new DeviceCertDeleteRequestV4
                            {
                                CertificateId = videoSystem.CertificateId
                            });
                        }
                        catch (FileNotFoundException) { }
                        videoSystem.CertificateId = string.Empty;
                    }
                    return true;
                }

                if (videoSystem.LobbyEnabled && HasDeviceCertificate(videoSystem))
                {
                    if (showErrorMessage)
                        _messageBox?.ShowError("A device can either have a Microsoft Teams certificate or Lobby Auto Admit enabled, not both. Remove the certificate before enabling Lobby Auto Admit, or disable Lobby Auto Admit before adding a certificate.");
                    return false;
                }

                // Already registered remotely, so there is nothing to upload.
                if (!string.IsNullOrEmpty(videoSystem.CertificateId))
                    return true;

                var teamsCertificate = await VideoSystemDeviceCertificatesRepo.Get(videoSystem.UniqueId);
                // No local certificate means no certificate is required to enable the device, so
                // this counts as success.
                if (teamsCertificate == null || string.IsNullOrEmpty(teamsCertificate.Certificate))
                    return true;

                var saveCertificateResponse = await ConnectApiClient.DeviceCertSave(new DeviceCertSaveRequestV4
                {
                    DeviceUri = videoSystem.URI,
                    Certificate = teamsCertificate.Certificate,
                    CertificatePassword = teamsCertificate.CertificatePassword,
                    CertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(teamsCertificate.CertificateCloudEnvironment).ToString(),
                });
                videoSystem.CertificateId = saveCertificateResponse.CertificateId;
                return true;
            }
            catch (Exception ex)
            {
                Logger.JalviviaError(ex, "Failed to sync device certificate for video system '{VideoSystemId}' while changing Enabled state", videoSystem.UniqueId);
                if (showErrorMessage)
                {
                    _messageBox?.ShowError("Failed to sync certificate for '" + videoSystem.WebexDeviceName + "'. " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a label from the first non-blank of device name, room name, URI and UniqueId, and
        /// adds the URI in parentheses unless it is blank or already the label. For example, "Room
        /// A" with URI "a@x" gives "Room A (a@x)", while a device with only a URI gives "a@x".
        /// </summary>
        private static string GetBulkFailureDisplayName(VideoSystemVM videoSystem)
        {
            var labels = string.IsNullOrWhiteSpace(videoSystem.WebexDeviceName)
                ? (string.IsNullOrWhiteSpace(videoSystem.RoomName) ? (string.IsNullOrWhiteSpace(videoSystem.URI) ? videoSystem.UniqueId : videoSystem.URI) : videoSystem.RoomName)
                : videoSystem.WebexDeviceName;

            return string.IsNullOrWhiteSpace(videoSystem.URI) || string.Equals(labels, videoSystem.URI, StringComparison.OrdinalIgnoreCase)
                ? labels
                : labels + " (" + videoSystem.URI + ")";
        }

        private static string GetVideoSystemDisplayNames(IEnumerable<VideoSystemVM> videoSystems)
        {
            return string.Join(", ", videoSystems.Select(GetBulkFailureDisplayName));
        }

        /// <summary>
        /// Edits a deep clone of the first clicked row, so the grid row is not changed until
        /// UpdateVideoSystem puts the clone back. The clone's hash is the baseline for
        /// unsaved-changes detection.
        /// </summary>
        private void OnEdit(GridCommandEventArgs obj)
        {
            _currentVideoSystem = (obj.Items.First() as VideoSystemVM)?.DeepClone();
            _initialHash = _currentVideoSystem?.GetHashCode() ?? 0;
            _sipAddressValidationError = null;
            _calendarValidationError = null;
            _gridEditor?.OpenEditor();
        }
    }
}
