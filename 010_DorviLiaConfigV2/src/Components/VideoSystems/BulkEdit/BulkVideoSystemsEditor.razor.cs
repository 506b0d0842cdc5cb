/*
 * Lets the user edit several selected video systems at once through a grid editor, then hands the
 * result to the parent component. OpenEditor starts a fresh BulkEditModel and records its hash. A
 * save from the grid is cancelled and, if the hash has changed, a confirmation dialog is shown.
 * Confirming raises OnSave with the model and closes the editor. Turning on lobby auto admit is
 * checked against the certificate repository first.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.DB;
using DorviLia.ConfigV2.Components.Utils;
using Telerik.Blazor.Components;
using System.Linq;

namespace DorviLia.ConfigV2.Components.VideoSystems.BulkEdit;

[Authorize(Policy = "ConfigAccess")]
public partial class BulkVideoSystemsEditor : ComponentBase
{
  [Inject]
  private DorviLia.ConfigV2.Services.ConfigV2FeatureVisibilityService FeatureVisibilityService { get; set; } = default!;

  [Inject]
  private ILobbyCertificateRepo LobbyCertificateRepo { get; set; } = default!;

  [Parameter] public required List<VideoSystemVM> SelectedDevices { get; set; }
  [Parameter] public EventCallback OnClose { get; set; }
  [Parameter] public EventCallback<BulkEditModel> OnSave { get; set; }
  [Parameter] public int CurrentValue { get; set; } = 0;
  [Parameter] public bool JbidPwd { get; set; }
  private GridEditor? _bulkGridEditor;
  private int _bulkEditInitialHash;
  private bool _showConfirmDialog;
  private BulkEditModel _bulkEditModel = new();
  private VeldelorMessageBox? _lobbyAutoAdmitMessageBox;
  private bool _showOnPremFeatures;

  /// <summary>
  /// The model counts as changed only when its current hash differs from the one recorded when the
  /// editor opened, so an equal hash makes saving do nothing.
  /// </summary>
  private bool _hasBulkUnsavedChanges => _bulkEditInitialHash != _bulkEditModel.GetHashCode();

  protected override async Task OnInitializedAsync()
  {
    _showOnPremFeatures = await FeatureVisibilityService.ShouldShowOnPremFeaturesAsync();
  }

  private void OnPasswordUpdate(string value)
  {
    _bulkEditModel.Password.Value = value;
    _ = InvokeAsync(StateHasChanged);
  }

  public async Task Update()
  {
    await InvokeAsync(StateHasChanged);
  }

  public async Task OpenEditor()
  {
    // A new model on every open keeps values from an earlier bulk edit from carrying over. The
    // baseline hash is taken right after, so it belongs to this instance.
    _bulkEditModel = new BulkEditModel();

    _bulkEditInitialHash = _bulkEditModel.GetHashCode();

    if (_bulkGridEditor != null)
    {
      await _bulkGridEditor.OpenEditor();
    }
  }

  private async Task OnSaved(CancelEventArgs args)
  {
    // Cancelling stops the grid from finishing its own save, so the model leaves this component
    // only through ConfirmBulkSave.
    args.Cancel = true;

    if (!_hasBulkUnsavedChanges)
    {
      return;
    }

    _showConfirmDialog = true;
    await InvokeAsync(StateHasChanged);
  }

  private async Task ConfirmBulkSave()
  {
    _showConfirmDialog = false;
    // OnSave is awaited before the editor closes, so the parent handles the model first.
    await OnSave.InvokeAsync(_bulkEditModel);

    if (_bulkGridEditor != null)
    {
      await _bulkGridEditor.CloseEditor();
    }
  }

  private void CancelBulkSave()
  {
    _showConfirmDialog = false;
  }

  private async Task OnLobbyAutoAdmitChanged(object value)
  {
    // The toggle is expected to pass a bool, and any other type makes this cast throw.
    var enabled = (bool)value;

    // Only validate when enabling
    if (enabled && !await HasLobbyCertificates())
    {
      // Revert UI change so the toggle visually stays off
      _bulkEditModel.LobbyAutoAdmit.Value = false;
      await InvokeAsync(StateHasChanged);

      _lobbyAutoAdmitMessageBox?.ShowWarning(
        "Add at least one lobby user certificate before enabling Lobby Auto Admit on devices.");
      return;
    }

    // Clear any previous warning
    _lobbyAutoAdmitMessageBox?.Clear();

    // Persist new value
    _bulkEditModel.LobbyAutoAdmit.Value = enabled;
  }

  private async Task<bool> HasLobbyCertificates()
  {
    // A single certificate of any kind returned here is enough to allow enabling.
    var certs = await LobbyCertificateRepo.GetAll(null);
    return certs.Any();
  }
}
