/*
 * Lets a user edit two calendar sync settings, the window size and the refresh interval in days.
 * Both are kept as text inputs and compared against the last loaded or saved copy. Loading reads
 * the saved configuration together with a freshness stamp. Saving sends the parsed values along
 * with that stamp and takes back a new stamp. Typing clears any earlier save feedback, and Cancel
 * puts the inputs back to the saved values.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using System.Globalization;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Services;
using DorviLia.Appliance.Core.Library.Exceptions;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Advanced;

[Authorize(Policy = "ConfigAccess")]
public partial class CalendarSyncSettings
{
    /// <summary>
    /// Starts true so that CanSave stays false until the first LoadAsync finishes.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    private bool _savedSuccessfully;
    /// <summary>
    /// Freshness stamp from the last load or save, passed to SaveAndDeploy and replaced by the
    /// value it returns.
    /// </summary>
    private DateTime _dataFreshness;
    private string? _loadError;
    private string? _saveError;
    private CalendarSyncConfig _saved = new CalendarSyncConfig();
    private string _windowInput = string.Empty;
    private string _refreshInput = string.Empty;

    private string? WindowInput
    {
        get => _windowInput;
        set { _windowInput = value!; ClearFeedback(); }
    }
    private string? RefreshInput
    {
        get => _refreshInput;
        set { _refreshInput = value!; ClearFeedback(); }
    }
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "-3", " 7" and "1,000" all fail,
    /// and "0" fails the positive check.
    /// </summary>
    private static bool TryParseDays(string? value, out int days) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out days) && days > 0;
    private string? WindowError => TryParseDays(_windowInput, out _) ? null : "Enter a positive whole number of days.";
    private string? RefreshError => TryParseDays(_refreshInput, out _) ? null : "Enter a positive whole number of days.";
    /// <summary>
    /// Compares text, not numbers, so with 7 saved, typing "07" counts as a change even though it
    /// parses to the same 7.
    /// </summary>
    private bool HasChanges => !string.Equals(_windowInput,
            _saved.WindowSizeDays.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
        || !string.Equals(_refreshInput,
            _saved.RefreshIntervalDays.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    /// <summary>
    /// A failed load blocks saving because _loadError stays set until a reload succeeds.
    /// </summary>
    private bool CanSave => !_loading && !_saving && _loadError == null
                            && HasChanges && WindowError == null && RefreshError == null;

    protected override Task OnInitializedAsync() => LoadAsync();

    private void ClearFeedback() { _saveError = null; _savedSuccessfully = false; }
    /// <summary>
    /// Rewrites the inputs in the same invariant format that HasChanges compares against, so
    /// afterwards HasChanges is false.
    /// </summary>
    private void Cancel()
    {
        _windowInput = _saved.WindowSizeDays.ToString(CultureInfo.InvariantCulture);
        _refreshInput = _saved.RefreshIntervalDays.ToString(CultureInfo.InvariantCulture);
        ClearFeedback();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        _loadError = null;
        ClearFeedback();
        try
        {
            var config = await ConfigRepo.GetSavedConfig();
            _saved = new CalendarSyncConfig
            {
                WindowSizeDays = config.CalendarSync.WindowSizeDays,
                RefreshIntervalDays = config.CalendarSync.RefreshIntervalDays
            };
            _dataFreshness = config.DataFreshness;
            // Fills the inputs from the newly loaded values.
            Cancel();
        }
        catch (Exception ex)
        {
            _loadError = "Failed to load the calendar configuration. Please try again.";
            Logger.LogError(ex, "Failed to load calendar sync settings");
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task SaveAsync()
    {
        // Parses again because CanSave discards its parsed numbers, and the out values are needed
        // to build the draft.
        if (!CanSave || !TryParseDays(_windowInput, out var windowDays)
                     || !TryParseDays(_refreshInput, out var refreshDays))
        {
            return;
        }

        var draft = new CalendarSyncConfig
        {
            WindowSizeDays = windowDays,
            RefreshIntervalDays = refreshDays
        };

        _saving = true;
        ClearFeedback();
        try
        {
            // The stored copy and the inputs change only after this call returns without throwing.
            _dataFreshness = await ConfigRepo.SaveAndDeploy(draft, _dataFreshness);
            _saved = draft;
            Cancel();
            _savedSuccessfully = true;
        }
        catch (OutdatedException)
        {
            // Not logged, and the stamp and inputs are left as they were.
            _saveError = "Could not save because the configuration is outdated. Please refresh the page and try again.";
        }
        catch (Exception ex)
        {
            _saveError = "Failed to save the calendar configuration. Please try again.";
            Logger.LogError(ex, "Failed to save calendar sync settings");
        }
        finally
        {
            _saving = false;
        }
    }
}
