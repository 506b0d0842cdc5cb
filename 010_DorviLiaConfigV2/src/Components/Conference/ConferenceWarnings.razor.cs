/*
 * Edits the conference settings of the saved config in a form that saves itself. The config is
 * loaded once on init, and the form edits a deep copy, so the loaded config stays the last saved
 * state and serves as the baseline for change detection and for undoing a failed toggle. Field
 * edits are debounced before saving, while the enable toggle saves at once. Both paths go through
 * Save, which runs one save at a time and reports through the notification.
 */
using DorviLia.Appliance.Core.Library.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.ConfigV2.Services;
using System.ComponentModel.DataAnnotations;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Conference;

[Authorize(Policy = "ConfigAccess")]
public partial class ConferenceWarnings : ComponentBase, IDisposable
{
    public record WarningReferenceOption(string Value, string Text);

    private static readonly WarningReferenceOption[] WarningReferenceOptions =
    [
        new("1", "End of booking"),
        new("2", "End buffer")
    ];

    [Inject] ILogger<ConferenceWarnings> Logger { get; set; } = null!;
    [Inject] IConfigV2RepoService ConfigRepo { get; set; } = null!;

    private bool _loading = true;
    private TelerikNotification _notification = null!;

    private FullConfig? _config;
    private ConferenceSettings? _editingConferenceSettings;
    private EditContext? _editContext;

    /// <summary>
    /// Counts field edits so a delayed save can tell whether a newer edit arrived; _disposed stops
    /// pending saves and messages once the component is gone.
    /// </summary>
    private int _changeVersion;
    private bool _disposed;
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    private string? _loadError;

    protected override async Task OnInitializedAsync() => await LoadConfig();

    private async Task LoadConfig()
    {
        try
        {
            _loading = true;
            _loadError = null;

            _config = await ConfigRepo.GetSavedConfig();
            // Editing a copy keeps _config.ConferenceSettings as the saved state that
            // HasUnsavedChanges and the toggle rollback compare against.
            _editingConferenceSettings = _config.ConferenceSettings.DeepClone();
            _editContext = new EditContext(_editingConferenceSettings);
        }
        catch (Exception ex)
        {
            // If the first load fails the fields stay null, so Save returns false without doing
            // anything.
            _loadError = "Failed to load the config. " + ex.Message;
            Logger.JalviviaError(ex, _loadError);
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task OnFormFieldChanged(FormUpdateEventArgs args)
    {
        // Three edits within 500 ms raise the version to 1, 2, 3; after the delay only the call
        // holding 3 still matches and saves.
        var version = ++_changeVersion;
        _notification?.HideAll();

        await Task.Delay(500);

        if (_disposed || version != _changeVersion)
            return;

        await Save();
    }

    private async Task OnWarningsEnabledChanged(bool enabled)
    {
        if (_editingConferenceSettings == null || enabled == _editingConferenceSettings.Enabled)
            return;

        _editingConferenceSettings.Enabled = enabled;

        var saved = await Save();

        // Rolls back only when the save failed and no later toggle changed the value meanwhile, so
        // the switch shows the saved state again.
        if (!saved && _editingConferenceSettings.Enabled == enabled && _config != null)
        {
            _editingConferenceSettings.Enabled = _config.ConferenceSettings.Enabled;
        }
    }

    private async Task AutoSave()
    {
        await Save();
    }

    /// <summary>
    /// Equal hash codes count as no change, and Save then reports success without calling the repo.
    /// </summary>
    private bool HasUnsavedChanges =>
        _config != null &&
        _editingConferenceSettings != null &&
        _config.ConferenceSettings.GetHashCode() != _editingConferenceSettings.GetHashCode();

    private async Task<bool> Save()
    {
        // A debounced save and a toggle save queue behind each other instead of overlapping.
        await _saveLock.WaitAsync();

        try
        {
            if (_disposed || _config == null || _editingConferenceSettings == null || _editContext == null)
                return false;

            if (!HasUnsavedChanges)
                return true;

            if (!_editContext.Validate())
                return false;

            // Snapshot taken before awaiting, so edits made during the save don't alter what is
            // sent; it becomes the new saved state.
            var settings = _editingConferenceSettings.DeepClone();

            ShowMessage("Saving conference settings", "info");

            // The returned freshness replaces the stored one so the next save sends it; a stale
            // value arrives as OutdatedException below.
            _config.DataFreshness = await ConfigRepo.SaveAndDeploy(settings, _config.DataFreshness);
            _config.ConferenceSettings = settings;

            if (!_disposed)
                ShowMessage("Conference settings saved", "success", 3000);

            return true;
        }
        catch (OutdatedException)
        {
            ShowMessage("Could not save because the data on this page is outdated. Please refresh the page and try again.", "error");
            return false;
        }
        catch (ValidationException vex)
        {
            ShowMessage("Validation failed: " + vex.Message, "error");
            return false;
        }
        catch (Exception ex)
        {
            var errorText = "Failed to save conference settings. " + ex.Message;
            ShowMessage(errorText, "error");
            Logger.JalviviaError(ex, errorText);
            return false;
        }
        finally
        {
            // Released in finally so an early return or an exception never blocks later saves.
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Hides earlier messages first so only the latest status shows; _notification may be null
    /// before the first render.
    /// </summary>
    private void ShowMessage(string text, string themeColor, int closeAfter = 0)
    {
        _notification?.HideAll();
        _notification?.Show(new NotificationModel
        {
            Text = text,
            ThemeColor = themeColor,
            Closable = true,
            CloseAfter = closeAfter
        });
    }

    /// <summary>
    /// Only sets the flag that the debounce path and Save check.
    /// </summary>
    public void Dispose() => _disposed = true;
}
