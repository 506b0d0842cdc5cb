/*
 * Blazor page that lists the advanced key/value entries of the saved configuration in a Telerik
 * grid and lets the user add, edit and delete them. The config is loaded once on initialization.
 * The new and edit actions fill a working item and open the editor dialog. The save handler
 * validates that item and replaces the matching entry in the config's list. Saves and deletes both
 * go through SaveAndDeploy, which shows failures in the message box instead of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.AdvancedKeys;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Services;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Pages
{
  [Authorize(Policy = "ConfigAccess")]
  [Route("advancedkeys")]
  [Layout(typeof(MainLayout))]
  public partial class AdvancedKeys : ComponentBase
  {
    [Inject]
    private ILogger<AdvancedKeys> Logger { get; set; } = default!;

    [Inject]
    private IConfigV2RepoService ConfigRepo { get; set; } = default!;

    private GridEditor _gridEditor = default!;

    private TelerikGrid<AdvancedconfigItem> _advancedKeysGrid = default!;

    private VeldelorMessageBox _messageBox = default!;

    private DorviLia.Config.Library.Models.V2.FullConfig? _config;

    private bool _loading = true;

    private AdvancedconfigItem _selectedAdvancedKey = new AdvancedconfigItem();

    private bool _isNewKey;

    private string _originalKey = string.Empty;
    private string _originalValue = string.Empty;

    private string? _validationError;

    private string _editorTitle = "Advanced Key";

    /// <summary>
    /// Sorted by key case-insensitively for display; yields an empty sequence until the config has
    /// loaded.
    /// </summary>
    private IEnumerable<AdvancedconfigItem> GridData =>
      _config?.AdvancedKeys?.OrderBy(x => x.Id, StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<AdvancedconfigItem>();

    /// <summary>
    /// Compares ordinally against the snapshots taken when the editor opened, so changing only the
    /// letter case of a key still counts as a change.
    /// </summary>
    private bool HasUnsavedChanges =>
      !string.Equals(_originalKey, _selectedAdvancedKey.Id, StringComparison.Ordinal) ||
      !string.Equals(_originalValue, _selectedAdvancedKey.Name, StringComparison.Ordinal);

    protected override async Task OnInitializedAsync()
    {
      try
      {
        _loading = true;
        _config = await ConfigRepo.GetSavedConfig();
        // Guarantees a non-null list, so the later Any, RemoveAll and Add calls can use it
        // directly.
        _config.AdvancedKeys ??= new List<AdvancedconfigItem>();
      }
      catch (Exception ex)
      {
        string message = $"Failed to load the config. {ex.Message}";
        _messageBox?.ShowError(message);
        Logger.JalviviaError(message);
      }
      // Reached after both success and failure, so the page always leaves the loading state.
      _loading = false;
    }

    private async Task OnFormFieldChanged()
    {
      // A pending save error is cleared as soon as the user changes a field.
      _validationError = null;
      await InvokeAsync(StateHasChanged);
    }

    private async Task OnNewAdvancedKey()
    {
      _isNewKey = true;
      _editorTitle = "Add Advanced Key";
      _originalKey = string.Empty;
      _originalValue = string.Empty;
      _validationError = null;
      // Empty snapshots mean the duplicate check in the save handler excludes no existing entry.
      _selectedAdvancedKey = new AdvancedconfigItem();

      if (_gridEditor != null)
      {
        await _gridEditor.OpenEditor();
      }
    }

    private async Task OnEditAdvancedKey(AdvancedconfigItem item)
    {
      _isNewKey = false;
      _editorTitle = "Edit Advanced Key";
      _originalKey = item.Id ?? string.Empty;
      _originalValue = item.Name ?? string.Empty;
      _validationError = null;
      // The editor works on a copy, so the grid row stays unchanged until a save succeeds
      // validation.
      _selectedAdvancedKey = new AdvancedconfigItem
      {
        Id = item.Id,
        Name = item.Name
      };

      if (_gridEditor != null)
      {
        await _gridEditor.OpenEditor();
      }
    }

    private Task OnEditorClosed()
    {
      _validationError = null;
      return Task.CompletedTask;
    }

    private async Task OnSaveHandler(CancelEventArgs args)
    {
      if (_config == null)
      {
        args.Cancel = true;
        return;
      }

      var trimmedKey = _selectedAdvancedKey.Id?.Trim() ?? string.Empty;
      if (string.IsNullOrWhiteSpace(trimmedKey))
      {
        _validationError = "Key is required.";
        args.Cancel = true;
        return;
      }

      // The entry being edited is skipped by matching its original key. Renaming "Foo" to "foo"
      // therefore passes, while renaming it to an existing "Bar" is rejected.
      var duplicate = _config.AdvancedKeys.Any(x => !string.Equals(x.Id, _originalKey, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(x.Id, trimmedKey, StringComparison.OrdinalIgnoreCase));

      if (duplicate)
      {
        _validationError = "An advanced key with this name already exists.";
        args.Cancel = true;
        return;
      }

      _selectedAdvancedKey.Id = trimmedKey;
      _selectedAdvancedKey.Name ??= string.Empty;

      if (!_isNewKey)
      {
        // Removes the entry under its old key so that a rename does not leave the old key behind.
        _config.AdvancedKeys.RemoveAll(x => string.Equals(x.Id, _originalKey, StringComparison.OrdinalIgnoreCase));
      }

      // Drops any entry already holding the new key, so the Add below leaves exactly one entry for
      // it.
      _config.AdvancedKeys.RemoveAll(x => string.Equals(x.Id, _selectedAdvancedKey.Id, StringComparison.OrdinalIgnoreCase));
      _config.AdvancedKeys.Add(new AdvancedconfigItem
      {
        Id = _selectedAdvancedKey.Id,
        Name = _selectedAdvancedKey.Name
      });

      // The in-memory list is already changed here and stays changed even if the deploy fails.
      _advancedKeysGrid?.Rebind();
      await SaveAndDeploy();
      // Snapshots are moved to the saved values, so HasUnsavedChanges reads false afterwards; this
      // also runs when the deploy failed, because SaveAndDeploy does not rethrow.
      _originalKey = _selectedAdvancedKey.Id;
      _originalValue = _selectedAdvancedKey.Name;
    }

    private async Task OnDeleteAdvancedKey(GridCommandEventArgs args)
    {
      if (_config == null)
      {
        return;
      }

      // Only the first item of the command is used, and nothing happens if it is not an
      // AdvancedconfigItem.
      var item = args.Items?.FirstOrDefault() as AdvancedconfigItem;
      if (item == null)
      {
        return;
      }

      // Every entry whose key matches case-insensitively is removed.
      _config.AdvancedKeys.RemoveAll(x => string.Equals(x.Id, item.Id, StringComparison.OrdinalIgnoreCase));
      _advancedKeysGrid?.Rebind();
      await SaveAndDeploy();
    }

    private async Task SaveAndDeploy()
    {
      if (_config == null)
      {
        return;
      }

      try
      {
        // Every exception is caught below and shown to the user, so callers always continue after
        // this call.
        await ConfigRepo.SaveAndDeploy(_config, "", "");
      }
      catch (OutdatedException)
      {
        _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.");
      }
      catch (ValidationException ex)
      {
        _messageBox?.ShowError($"Validation failed: {ex.Message}");
      }
      catch (Exception ex)
      {
        _messageBox?.ShowError($"Failed to save: {ex.Message}");
      }
    }
  }
}
